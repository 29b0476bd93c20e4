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
    using NorsaRo.Web.Helpers;
    #nullable restore
    #line 16 "C:\Projetos\AppContasV2\AppContas\src\NorsaRo.Web\Views\_ViewImports.cshtml"
    using Microsoft.AspNetCore.Mvc.TagHelpers;

    #line default
    #line hidden
    #nullable disable
    #nullable restore
    #line 17 "C:\Projetos\AppContasV2\AppContas\src\NorsaRo.Web\Views\_ViewImports.cshtml"
    using NorsaRo.Web;

    #line default
    #line hidden
    #nullable disable
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorSourceChecksumAttribute(@"SHA1", @"b6b3af0f75e7ef7390295238f12dbb46aead5839", @"/Views/Dashboard/Index.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/Dashboard/Index.cshtml")]
    internal sealed class Views_Dashboard_Index : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<NorsaRo.API.Models.DTOs.DashboardSummaryDTO>
    {
        #line hidden
        #pragma warning disable 0649
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperExecutionContext __tagHelperExecutionContext;
        #pragma warning restore 0649
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner __tagHelperRunner = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner();
        #pragma warning disable 0169
        private string __tagHelperStringValueBuffer;
        #pragma warning restore 0169
        /// <summary>
        /// The scope manager is created lazily because it captures this instance's
        /// StartTagHelperWritingScope and EndTagHelperWritingScope; once created, it is reused for
        /// the rest of the render.
        /// </summary>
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
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.PartialTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper;
        #pragma warning disable 1998
        /// <summary>
        /// Output follows the order of the Write calls, so moving a block moves it in the page. The
        /// markup ids and data-widget-id values written here are what the Scripts section relies
        /// on.
        /// </summary>
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
            WriteLiteral("\r\n");
#nullable restore
#line 2 "C:\Projetos\AppContasV2\AppContas\src\NorsaRo.Web\Views\Dashboard\Index.cshtml"
  
    // The title is set in ViewData at the start of the body, so a layout that reads Title after
    // the body has run sees "Dashboard".
    ViewData["Title"] = "Dashboard";

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n");
#nullable restore
#line 6 "C:\Projetos\AppContasV2\AppContas\src\NorsaRo.Web\Views\Dashboard\Index.cshtml"
 // Reading TempData marks the entry for removal at the end of the request, so a ShowOnboarding
 // flag shows the guide on one page load only. IsFirstAccess keeps it showing on every load while
 // it is true.
 if (Model.IsFirstAccess || TempData["ShowOnboarding"] != null)
{

#line default
#line hidden
#nullable disable
            // initOnboardingUI looks up the ids stepSync, stepImport, stepDone and btnStep1 to
            // btnStep3, and the .step-text elements; renaming them breaks the step progression.
            // Steps 2 and 3 start dimmed and disabled and are unlocked client-side from the stored
            // step.
            WriteLiteral("    <div class=\"onboarding-guide mb-4 animate__animated animate__fadeIn\" id=\"onboardingContainer\">\r\n        <div class=\"card border-0 shadow-lg overflow-hidden rounded-4 bg-primary text-white\">\r\n            <div class=\"card-body p-4 py-lg-5 position-relative\">\r\n                <div class=\"position-absolute top-0 end-0 p-4 opacity-10 d-none d-lg-block\">\r\n                    <i class=\"bi bi-rocket-takeoff\" style=\"font-size: 8rem;\"></i>\r\n                </div>\r\n                <div class=\"row align-items-center mb-4\">\r\n                    <div class=\"col-lg-8\">\r\n                        <h3 class=\"fw-800 mb-2\">🚀 Bem-vindo ao seu novo controle financeiro!</h3>\r\n                        <p class=\"mb-0 opacity-75 fs-5\">Para que os gráficos abaixo façam sentido, vamos seguir estes 3 passos rápidos:</p>\r\n                    </div>\r\n                </div>\r\n                <div class=\"row g-3\">\r\n                    <div class=\"col-md-4\">\r\n                        <div class=\"onboarding-step bg-white bg-opacity-10 rounde" +
                "d-4 p-4 h-100 border border-white border-opacity-10 transition-all\" id=\"stepSync\" style=\"backdrop-filter: blur(5px);\">\r\n                            <div class=\"d-flex align-items-center gap-3 mb-3\">\r\n                                <span class=\"badge bg-white text-primary rounded-circle p-0 d-flex align-items-center justify-content-center step-number\" style=\"width:32px; height:32px; font-weight: 800;\">1</span>\r\n                                <h5 class=\"mb-0 fw-bold\">Ajustar Saldo</h5>\r\n                            </div>\r\n                            <p class=\"small mb-3 opacity-90 step-text\">Diga-nos o saldo que aparece no app do seu banco hoje para calibrarmos seu início.</p>\r\n                            <button class=\"btn btn-white w-100 fw-bold text-primary py-2 rounded-3 shadow-sm\" onclick=\"openSyncModal()\" id=\"btnStep1\">\r\n                                <i class=\"bi bi-piggy-bank me-2\"></i> Calibrar Saldo\r\n                            </button>\r\n                        </div>\r\n                    </div>\r\n " +
                "                   <div class=\"col-md-4\">\r\n                        <div class=\"onboarding-step bg-white bg-opacity-10 rounded-4 p-4 h-100 border border-white border-opacity-10 opacity-50 transition-all\" id=\"stepImport\">\r\n                            <div class=\"d-flex align-items-center gap-3 mb-3\">\r\n                                <span class=\"badge bg-white bg-opacity-50 text-primary rounded-circle p-0 d-flex align-items-center justify-content-center step-number\" style=\"width:32px; height:32px; font-weight: 800;\">2</span>\r\n                                <h5 class=\"mb-0 fw-bold\">Importar Histórico</h5>\r\n                            </div>\r\n                            <p class=\"small mb-3 opacity-90 step-text\">Traga seus gastos recentes importando um arquivo OFX direto do extrato bancário.</p>\r\n                            <a href=\"/Reconciliation\" class=\"btn btn-outline-light w-100 fw-bold py-2 rounded-3 disabled\" id=\"btnStep2\">\r\n                                <i class=\"bi bi-file-earmark-arrow-up me-2\"></i> " +
                "Importar Extrato\r\n                            </a>\r\n                        </div>\r\n                    </div>\r\n                    <div class=\"col-md-4\">\r\n                        <div class=\"onboarding-step bg-white bg-opacity-10 rounded-4 p-4 h-100 border border-white border-opacity-10 opacity-50 transition-all\" id=\"stepDone\">\r\n                            <div class=\"d-flex align-items-center gap-3 mb-3\">\r\n                                <span class=\"badge bg-white bg-opacity-50 text-primary rounded-circle p-0 d-flex align-items-center justify-content-center step-number\" style=\"width:32px; height:32px; font-weight: 800;\">3</span>\r\n                                <h5 class=\"mb-0 fw-bold\">Tudo Pronto!</h5>\r\n                            </div>\r\n                            <p class=\"small mb-3 opacity-90 step-text\">Após importar, você verá a mágica acontecer aqui no seu dashboard.</p>\r\n                            <a href=\"/\" class=\"btn btn-outline-light w-100 fw-bold py-2 rounded-3 disabled\" id=\"btnStep3\">\r\n    " +
                "                            <i class=\"bi bi-stars me-2\"></i> Ver Resultados\r\n                            </a>\r\n                        </div>\r\n                    </div>\r\n                </div>\r\n            </div>\r\n        </div>\r\n    </div>\r\n");
            // This modal exists only inside the onboarding branch, while its script is always
            // emitted. Without the markup, jQuery binds the #btnConfirmSync handler to an empty
            // set, and the calibrationToast lookup is guarded by if(t).
            WriteLiteral("    <!-- Modal Calibrar Saldo -->\r\n    <div class=\"modal fade\" id=\"syncBalanceModal\" tabindex=\"-1\" aria-hidden=\"true\" data-bs-backdrop=\"static\">\r\n        <div class=\"modal-dialog modal-dialog-centered\">\r\n            <div class=\"modal-content border-0 rounded-4 shadow-lg\">\r\n                <div class=\"modal-header border-0 pb-0 ps-4 pt-4\">\r\n                    <h5 class=\"modal-title fw-800 fs-4\">Calibração de Saldo</h5>\r\n                    <button type=\"button\" class=\"btn-close\" data-bs-dismiss=\"modal\" aria-label=\"Close\"></button>\r\n                </div>\r\n                <div class=\"modal-body p-4\">\r\n                    <div class=\"alert alert-info border-0 rounded-4 d-flex gap-3 mb-4\">\r\n                        <i class=\"bi bi-info-circle-fill fs-4\"></i>\r\n                        <div class=\"small\"><strong>Como funciona:</strong> Informe o novo saldo real apenas nas contas que deseja ajustar.</div>\r\n                    </div>\r\n                    <div id=\"accountsLoader\" class=\"text-center py-5\">\r\n                        <div class=\"spinner-border text-primary\" role=\"status\"></div>\r\n                        <p class=\"mt-2 text-muted small\">Carregando contas...</p>\r\n                    </div>\r\n                    <div id=\"accountsListContainer\" class=\"d-flex flex-column gap-3 d-none\" style=\"max-height: 60vh; overflow-y: auto; padding-right: 5px;\"></div>\r\n                </div>\r\n                <div class=\"position-fixed top-0 end-0 p-3\" style=\"z-index: 1060\">\r\n                    <div id=\"calibrationToast\" class=\"toast align-items-center text-white bg-success border-0 shadow-lg\" role=\"alert\">\r\n                        <div class=\"d-flex\">\r\n                            <div class=\"toast-body fw-bold\"><i class=\"bi bi-check-circle-fill me-2\"></i> Saldos calibrados com sucesso!</div>\r\n                            <button type=\"button\" class=\"btn-close btn-close-white me-2 m-auto\" data-bs-dismiss=\"toast\"></button>\r\n                        </div>\r\n                    </div>\r\n                </div>\r\n                <div class=\"modal-footer border-0 p-4 pt-0\">\r\n                    <button type=\"button\" class=\"btn btn-light rounded-3 fw-bold px-4 py-2\" data-bs-dismiss=\"modal\">Fechar</button>\r\n                    <button type=\"button\" class=\"btn btn-primary rounded-3 fw-bold px-4 py-2 shadow\" id=\"btnConfirmSync\">Confirmar Saldo</button>\r\n                </div>\r\n            </div>\r\n        </div>\r\n    </div>\r\n");
#nullable restore
#line 71 "C:\Projetos\AppContasV2\AppContas\src\NorsaRo.Web\Views\Dashboard\Index.cshtml"
}

#line default
#line hidden
#nullable disable
            // The customizer modal is always rendered, while #widgetSortableList is filled only
            // when openWidgetCustomizer runs.
            WriteLiteral("\r\n<!-- Widget Customizer Modal -->\r\n<div class=\"modal fade\" id=\"widgetCustomizerModal\" tabindex=\"-1\" aria-hidden=\"true\">\r\n    <div class=\"modal-dialog modal-dialog-centered modal-lg\">\r\n        <div class=\"modal-content border-0 rounded-4 shadow-lg\">\r\n            <div class=\"modal-header border-0 pb-0 ps-4 pt-4\">\r\n                <div>\r\n                    <h5 class=\"modal-title fw-800 fs-4\"><i class=\"bi bi-grid-1x2-fill me-2 text-primary\"></i>Personalizar Dashboard</h5>\r\n                    <p class=\"text-muted small mb-0\">Arraste os widgets para reorganizar seu painel</p>\r\n                </div>\r\n                <button type=\"button\" class=\"btn-close\" data-bs-dismiss=\"modal\"></button>\r\n            </div>\r\n            <div class=\"modal-body p-4\">\r\n                <div id=\"widgetSortableList\" class=\"d-flex flex-column gap-2\">\r\n                    <!-- Populated by JS -->\r\n                </div>\r\n            </div>\r\n            <div class=\"modal-footer border-0 p-4 pt-2\">\r\n                <button type=\"button\" " +
                "class=\"btn btn-outline-secondary rounded-3 px-4 py-2\" id=\"btnResetLayout\">\r\n                    <i class=\"bi bi-arrow-counterclockwise me-1\"></i>Restaurar Padrão\r\n                </button>\r\n                <button type=\"button\" class=\"btn btn-primary rounded-3 fw-bold px-4 py-2 shadow\" id=\"btnSaveLayout\">\r\n                    <i class=\"bi bi-check-lg me-1\"></i>Salvar Layout\r\n                </button>\r\n            </div>\r\n        </div>\r\n    </div>\r\n</div>\r\n\r\n<div class=\"container-fluid py-4\">\r\n");
#nullable restore
#line 111 "C:\Projetos\AppContasV2\AppContas\src\NorsaRo.Web\Views\Dashboard\Index.cshtml"
      
        // An explicit pt-BR culture keeps the month label and the carried-over amounts in
        // Portuguese whatever the request culture is.
        var ptBr = new System.Globalization.CultureInfo("pt-BR");
        // Month navigation is based on DateTimeHelper.Today, while the due-date badges further
        // down compare against DateTime.Today.
        var hoje = NorsaRo.API.Helpers.DateTimeHelper.Today;
        // Ano/mês efetivos da página (0 → usa o mês atual)
        int baseAno = Model.Ano > 0 ? Model.Ano : hoje.Year;
        // An out-of-range month falls back to the current month without touching the year. Ano =
        // 2025 with Mes = 0 gives the current month of 2025; Ano = 0 with Mes = 3 gives March of
        // the current year.
        int baseMes = (Model.Mes >= 1 && Model.Mes <= 12) ? Model.Mes : hoje.Month;
        // The anchor is pinned to day 1 so AddMonths never clamps a day and moves cleanly across
        // years. From December 2025, navPrev is November 2025 and navNext is January 2026.
        var anchorDate = new DateTime(baseAno, baseMes, 1);
        var navPrev = anchorDate.AddMonths(-1);
        var navNext = anchorDate.AddMonths(1);
        // pt-BR month names are lowercase, e.g. "junho de 2026"; the text-capitalize class on the
        // label and on the notices capitalizes them in the browser.
        var navLabel = anchorDate.ToString("MMMM 'de' yyyy", ptBr); // ex: "junho de 2026"
        // Limite de navegação = mês MAX do horizonte do backend.
        int mesMaxAno = Model.HorizonteMaxMesAno > 0
            ? Model.HorizonteMaxMesAno
            : hoje.Year * 100 + hoje.Month;
        // Months are compared as yyyymm integers. With HorizonteMaxMesAno = 202606, a next month
        // of June 2026 gives 202606 <= 202606, so the arrow is allowed; July (202607) is not. When
        // the model sends 0, the limit is the current month, so the forward arrow is disabled as
        // soon as the current month is shown.
        bool navPodeAvancar = (navNext.Year * 100 + navNext.Month) <= mesMaxAno;
    

#line default
#line hidden
#nullable disable
            WriteLiteral("    <!-- Header (navegador de mês alinhado com os botões do topo) -->\r\n    <div class=\"d-flex justify-content-between align-items-center mb-3 flex-wrap gap-2\">\r\n        <div>\r\n            <h1 class=\"h3 fw-bold text-dark mb-1 d-flex align-items-center gap-2\">\r\n                Dashboard\r\n                ");
            // Opens a self-closing scope for the partial; its child content is empty, so
            // SetOutputContentAsync below has nothing extra to add.
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("partial", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.SelfClosing, "c895f0f99f7410f0466f1def9f5dc9eabbdfb5332ed8ef683123089b16a3f97215415", async() => {
            }
            );
            __Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.PartialTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper);
            // The partial name comes from the static _ScreenHelp attribute, which is shared by
            // every instance of this page.
            __Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper.Name = (string)__tagHelperAttribute_0.Value;
            __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_0);
#nullable restore
#line 146 "C:\Projetos\AppContasV2\AppContas\src\NorsaRo.Web\Views\Dashboard\Index.cshtml"
            // Id must stay equal to the data-bs-target="#dashboardHelpModal" on the Saldo Atual
            // info button. That button has no other way to open this help modal.
            __Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper.Model = new NorsaRo.Web.Models.ViewModels.ScreenHelpModel
    {
        Id = "dashboardHelpModal",
        Title = "Como funciona o Dashboard",
        BodyPartial = "Help/Dashboard"
    };

#line default
#line hidden
#nullable disable
            __tagHelperExecutionContext.AddTagHelperAttribute("model", __Microsoft_AspNetCore_Mvc_TagHelpers_PartialTagHelper.Model, global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.SingleQuotes);
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            // Content is filled in only when the tag helper left it untouched, so output a helper
            // has already written is not overwritten.
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            Write(__tagHelperExecutionContext.Output);
            // End must pair with the Begin above; it restores the outer execution context for any
            // later tag helper.
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            WriteLiteral("\r\n            </h1>\r\n            <p class=\"text-muted mb-0\">Visão geral financeira.</p>\r\n        </div>\r\n        <div class=\"d-flex align-items-center gap-2 flex-wrap\" id=\"dashboardHeaderActions\">\r\n            <!-- Navegador de mês -->\r\n            <div class=\"d-flex align-items-center bg-white shadow-sm\" style=\"border:1px solid #e5e7eb;border-radius:999px;padding:3px;\">\r\n                <a class=\"btn btn-sm btn-light rounded-circle d-flex align-items-center justify-content-center\" style=\"width:32px;height:32px;\"");
            // The link is assembled in pieces as /Dashboard?ano=2025&mes=11. Year and month come
            // from navPrev, so January steps back to December of the previous year.
            BeginWriteAttribute("href", " href=\"", 10362, "\"", 10416, 4);
            WriteAttributeValue("", 10369, "/Dashboard?ano=", 10369, 15, true);
#nullable restore
#line 160 "C:\Projetos\AppContasV2\AppContas\src\NorsaRo.Web\Views\Dashboard\Index.cshtml"
WriteAttributeValue("", 10384, navPrev.Year, 10384, 13, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue("", 10397, "&mes=", 10397, 5, true);
#nullable restore
#line 160 "C:\Projetos\AppContasV2\AppContas\src\NorsaRo.Web\Views\Dashboard\Index.cshtml"
WriteAttributeValue("", 10402, navPrev.Month, 10402, 14, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" title=\"Mês anterior\">\r\n                    <i class=\"bi bi-chevron-left\"></i>\r\n                </a>\r\n                <span class=\"fw-bold text-dark text-capitalize px-2\" style=\"min-width:118px;text-align:center;font-size:.88rem;white-space:nowrap;\">\r\n                    <i class=\"bi bi-calendar3 me-1 text-primary\"></i>");
#nullable restore
#line 164 "C:\Projetos\AppContasV2\AppContas\src\NorsaRo.Web\Views\Dashboard\Index.cshtml"
                                                                Write(navLabel);

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n                </span>\r\n");
#nullable restore
#line 166 "C:\Projetos\AppContasV2\AppContas\src\NorsaRo.Web\Views\Dashboard\Index.cshtml"
                 // Forward navigation stops at the horizon: past it, a disabled button titled
                 // "Limite da projeção" replaces the link. The backward arrow has no lower limit.
                 if (navPodeAvancar)
                {

#line default
#line hidden
#nullable disable
            WriteLiteral("                    <a class=\"btn btn-sm btn-light rounded-circle d-flex align-items-center justify-content-center\" style=\"width:32px;height:32px;\"");
            BeginWriteAttribute("href", " href=\"", 10978, "\"", 11032, 4);
            WriteAttributeValue("", 10985, "/Dashboard?ano=", 10985, 15, true);
#nullable restore
#line 168 "C:\Projetos\AppContasV2\AppContas\src\NorsaRo.Web\Views\Dashboard\Index.cshtml"
WriteAttributeValue("", 11000, navNext.Year, 11000, 13, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue("", 11013, "&mes=", 11013, 5, true);
#nullable restore
#line 168 "C:\Projetos\AppContasV2\AppContas\src\NorsaRo.Web\Views\Dashboard\Index.cshtml"
WriteAttributeValue("", 11018, navNext.Month, 11018, 14, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" title=\"Próximo mês\">\r\n                        <i class=\"bi bi-chevron-right\"></i>\r\n                    </a>\r\n");
#nullable restore
#line 171 "C:\Projetos\AppContasV2\AppContas\src\NorsaRo.Web\Views\Dashboard\Index.cshtml"
                }
                else
                {

#line default
#line hidden
#nullable disable
            WriteLiteral("                    <button class=\"btn btn-sm btn-light rounded-circle d-flex align-items-center justify-content-center\" style=\"width:32px;height:32px;opacity:.4;\" disabled title=\"Limite da projeção\">\r\n                        <i class=\"bi bi-chevron-right\"></i>\r\n                    </button>\r\n");
#nullable restore
#line 175 "C:\Projetos\AppContasV2\AppContas\src\NorsaRo.Web\Views\Dashboard\Index.cshtml"
                }

#line default
#line hidden
#nullable disable
            WriteLiteral("            </div>\r\n");
#nullable restore
#line 177 "C:\Projetos\AppContasV2\AppContas\src\NorsaRo.Web\Views\Dashboard\Index.cshtml"
             // The "Hoje" link drops ano and mes, which brings the page back to the current month.
             if (!Model.IsCurrentMonth)
            {

#line default
#line hidden
#nullable disable
            WriteLiteral("                <a class=\"btn btn-primary btn-sm rounded-pill px-3 shadow-sm\" href=\"/Dashboard\" title=\"Voltar ao mês atual\">\r\n                    <i class=\"bi bi-calendar-check me-1\"></i> Hoje\r\n                </a>\r\n");
#nullable restore
#line 181 "C:\Projetos\AppContasV2\AppContas\src\NorsaRo.Web\Views\Dashboard\Index.cshtml"
            }

#line default
#line hidden
#nullable disable
            WriteLiteral("            <button class=\"btn btn-outline-secondary shadow-sm\" onclick=\"openWidgetCustomizer()\" title=\"Personalizar Widgets\">\r\n                <i class=\"bi bi-sliders2\"></i>\r\n            </button>\r\n");
            WriteLiteral("        </div>\r\n    </div>\r\n");
#nullable restore
#line 189 "C:\Projetos\AppContasV2\AppContas\src\NorsaRo.Web\Views\Dashboard\Index.cshtml"
     // The future notice takes precedence; the past notice is shown only when the month is neither
     // current nor future. Both flags come from the model, not from anchorDate.
     if (Model.IsFutureMonth)
    {

#line default
#line hidden
#nullable disable
            WriteLiteral("        <div class=\"alert alert-info d-flex align-items-center gap-2 mb-4 py-2 px-3\" style=\"border-radius:12px;\">\r\n            <i class=\"bi bi-binoculars\"></i>\r\n            <span class=\"small\">\r\n                Você está vendo <strong class=\"text-capitalize\">");
#nullable restore
#line 193 "C:\Projetos\AppContasV2\AppContas\src\NorsaRo.Web\Views\Dashboard\Index.cshtml"
                                                        Write(navLabel);

#line default
#line hidden
#nullable disable
            WriteLiteral(@"</strong> — é uma <strong>projeção</strong>, baseada no que
                já está agendado: contas fixas, parcelas e faturas. <strong>Saldo</strong>, metas e contas do banco refletem hoje.
            </span>
        </div>
");
#nullable restore
#line 197 "C:\Projetos\AppContasV2\AppContas\src\NorsaRo.Web\Views\Dashboard\Index.cshtml"
    }
    else if (!Model.IsCurrentMonth)
    {

#line default
#line hidden
#nullable disable
            WriteLiteral("        <div class=\"alert alert-info d-flex align-items-center gap-2 mb-4 py-2 px-3\" style=\"border-radius:12px;\">\r\n            <i class=\"bi bi-clock-history\"></i>\r\n            <span class=\"small\">\r\n                Você está vendo <strong class=\"text-capitalize\">");
#nullable restore
#line 201 "C:\Projetos\AppContasV2\AppContas\src\NorsaRo.Web\Views\Dashboard\Index.cshtml"
                                                        Write(navLabel);

#line default
#line hidden
#nullable disable
            WriteLiteral(@"</strong> (mês passado). Receitas, despesas, categorias e
                <strong>contas que ficaram sem pagar</strong> são daquele mês; <strong>Saldo</strong> é o saldo ao fim do mês.
                Metas refletem o progresso atual.
            </span>
        </div>
");
#nullable restore
#line 206 "C:\Projetos\AppContasV2\AppContas\src\NorsaRo.Web\Views\Dashboard\Index.cshtml"
    }
    // This alert is independent of the past and future notices and can appear alongside either. 1
    // gives "1 pendência", 3 gives "3 pendências".
    if (Model.ArrastadoQtd > 0)
    {

#line default
#line hidden
#nullable disable
            WriteLiteral("        <div class=\"alert alert-warning d-flex align-items-center gap-2 mb-4 py-2 px-3\" style=\"border-radius:12px;\">\r\n            <i class=\"bi bi-hourglass-split\"></i>\r\n            <span class=\"small\">\r\n                <strong>");
#nullable restore
#line 210 "C:\Projetos\AppContasV2\AppContas\src\NorsaRo.Web\Views\Dashboard\Index.cshtml"
                   Write(Model.ArrastadoQtd);

#line default
#line hidden
#nullable disable
            WriteLiteral(" pendência");
#nullable restore
#line 210 "C:\Projetos\AppContasV2\AppContas\src\NorsaRo.Web\Views\Dashboard\Index.cshtml"
                                                   Write(Model.ArrastadoQtd > 1 ? "s" : "");

#line default
#line hidden
#nullable disable
            WriteLiteral(" de meses anteriores</strong> ainda em aberto:\r\n");
#nullable restore
#line 211 "C:\Projetos\AppContasV2\AppContas\src\NorsaRo.Web\Views\Dashboard\Index.cshtml"
                 if (Model.ArrastadoDespesas > 0)
                {

#line default
#line hidden
#nullable disable
            WriteLiteral("<strong class=\"money-value\">");
#nullable restore
#line 213 "C:\Projetos\AppContasV2\AppContas\src\NorsaRo.Web\Views\Dashboard\Index.cshtml"
                                           // "C2" with pt-BR fixes the currency format no matter
                                           // the request culture: 1234.5 shows as "R$ 1.234,50".
                                           Write(Model.ArrastadoDespesas.ToString("C2", ptBr));

#line default
#line hidden
#nullable disable
            WriteLiteral("</strong> a pagar");
#nullable restore
#line 213 "C:\Projetos\AppContasV2\AppContas\src\NorsaRo.Web\Views\Dashboard\Index.cshtml"
                }
                // The joining " e " is written only when both amounts are present. If ArrastadoQtd
                // is positive but neither amount is, the sentence goes straight from the colon to
                // the closing period.
                if (Model.ArrastadoDespesas > 0 && Model.ArrastadoReceitas > 0)
                {

#line default
#line hidden
#nullable disable
            WriteLiteral(" e ");
#nullable restore
#line 216 "C:\Projetos\AppContasV2\AppContas\src\NorsaRo.Web\Views\Dashboard\Index.cshtml"
                              
                }
                if (Model.ArrastadoReceitas > 0)
                {

#line default
#line hidden
#nullable disable
            WriteLiteral("<strong class=\"money-value\">");
#nullable restore
#line 218 "C:\Projetos\AppContasV2\AppContas\src\NorsaRo.Web\Views\Dashboard\Index.cshtml"
                                           Write(Model.ArrastadoReceitas.ToString("C2", ptBr));

#line default
#line hidden
#nullable disable
            WriteLiteral("</strong> a receber");
#nullable restore
#line 218 "C:\Projetos\AppContasV2\AppContas\src\NorsaRo.Web\Views\Dashboard\Index.cshtml"
                }

#line default
#line hidden
#nullable disable
            WriteLiteral(".\r\n                <a href=\"/Movimentacoes\" class=\"fw-bold\">Ver o que ficou</a>\r\n            </span>\r\n        </div>\r\n");
#nullable restore
#line 222 "C:\Projetos\AppContasV2\AppContas\src\NorsaRo.Web\Views\Dashboard\Index.cshtml"
    }

#line default
#line hidden
#nullable disable
            // The data-widget-id values must match DEFAULT_LAYOUT and any saved layout.
            // data-widget-name and data-widget-icon supply the label and icon shown in the
            // customizer.
            WriteLiteral("\r\n    <!-- Widgets Container - order controlled by JS -->\r\n    <div id=\"dashboardWidgetsContainer\">\r\n        <!-- KPI Cards – Saldos & Fluxo -->\r\n        <div class=\"dashboard-widget\" data-widget-id=\"kpi_cards\" data-widget-name=\"Saldos & Fluxo (KPIs)\" data-widget-icon=\"bi-wallet2\">\r\n            <div class=\"d-flex align-items-center gap-2 mb-3\">\r\n                <div class=\"rounded-circle bg-success bg-opacity-10 d-flex align-items-center justify-content-center\" style=\"width:36px;height:36px;\">\r\n                    <i class=\"bi bi-wallet2 text-success fs-6\"></i>\r\n                </div>\r\n                <h5 class=\"fw-bold mb-0\">💰 Saldos & Fluxo</h5>\r\n");
            // The shared-accounts switch starts hidden; the script at the end of the page shows it
            // only when at least one accepted grant exists.
            WriteLiteral("                <div class=\"form-check form-switch ms-auto mb-0 d-none\" id=\"dash-incluir-compart-wrap\"\r\n                     title=\"Inclui saldos e pendentes das contas compartilhadas comigo nos seus totais\">\r\n                    <input class=\"form-check-input\" type=\"checkbox\" role=\"switch\" id=\"dash-incluir-compart\" data-testid=\"dash-incluir-compart\">\r\n                    <label class=\"form-check-label small text-muted\" for=\"dash-incluir-compart\">\r\n                        <i class=\"bi bi-people-fill\"></i> Incluir compartilhados\r\n                    </label>\r\n                </div>\r\n            </div>\r\n            <div class=\"row g-3 mb-4\">\r\n                <div class=\"col-md-3\">\r\n                    <div class=\"card border-0 shadow-sm h-100\">\r\n                        <div class=\"card-body\">\r\n                            <div class=\"d-flex align-items-center justify-content-between mb-1\">\r\n                                <span class=\"text-muted small fw-bold text-uppercase\">Saldo Atual</span>\r\n                 " +
                "               <button type=\"button\" class=\"btn btn-sm btn-link p-0 text-primary\"\r\n                                        data-bs-toggle=\"modal\" data-bs-target=\"#dashboardHelpModal\"\r\n                                        title=\"Como o Saldo Atual é calculado?\">\r\n                                    <i class=\"bi bi-info-circle-fill\"></i>\r\n                                </button>\r\n                            </div>\r\n                            <div");
            BeginWriteAttribute("class", " class=\"", 16716, "\"", 16809, 5);
            WriteAttributeValue("", 16724, "h3", 16724, 2, true);
            WriteAttributeValue(" ", 16726, "fw-bold", 16727, 8, true);
            WriteAttributeValue(" ", 16734, "mb-0", 16735, 5, true);
            WriteAttributeValue(" ", 16739, "money-value", 16740, 12, true);
#nullable restore
#line 265 "C:\Projetos\AppContasV2\AppContas\src\NorsaRo.Web\Views\Dashboard\Index.cshtml"
// Zero counts as a non-negative balance and gets text-success; only values below zero turn red.
WriteAttributeValue(" ", 16751, Model.SaldoAtual>=0?"text-success":"text-danger", 16752, 57, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(">");
#nullable restore
#line 265 "C:\Projetos\AppContasV2\AppContas\src\NorsaRo.Web\Views\Dashboard\Index.cshtml"
                                                                                                                                               // "C" without a culture follows the request's
                                                                                                                                               // current culture, unlike the pt-BR amounts in the
                                                                                                                                               // carried-over alert. The KPI cards, the goal and
                                                                                                                                               // budget figures and the list values below all use
                                                                                                                                               // this form.
                                                                                                                                               Write(Model.SaldoAtual.ToString("C"));

#line default
#line hidden
#nullable disable
            WriteLiteral("</div>\r\n                            <div class=\"small text-muted mt-1\"><i class=\"bi bi-wallet2\"></i> Consolidado</div>\r\n                        </div>\r\n                    </div>\r\n                </div>\r\n                <div class=\"col-md-3\">\r\n                    <div class=\"card border-0 shadow-sm h-100\">\r\n                        <div class=\"card-body\">\r\n                            <div class=\"text-muted small fw-bold text-uppercase mb-1\">Receitas (Mês)</div>\r\n                            <div class=\"h3 fw-bold text-success mb-0 money-value\">");
#nullable restore
#line 276 "C:\Projetos\AppContasV2\AppContas\src\NorsaRo.Web\Views\Dashboard\Index.cshtml"
                                                                          Write(Model.ReceitasMes.ToString("C"));

#line default
#line hidden
#nullable disable
            WriteLiteral("</div>\r\n                            <div class=\"small text-muted mt-2\">\r\n                                <div class=\"d-flex justify-content-between\"><span><i class=\"bi bi-check-circle-fill text-success\"></i> Consolidadas:</span><span class=\"fw-bold money-value\">");
#nullable restore
#line 278 "C:\Projetos\AppContasV2\AppContas\src\NorsaRo.Web\Views\Dashboard\Index.cshtml"
                                                                                                                                                                                     Write(Model.ReceitasRealizadas.ToString("C"));

#line default
#line hidden
#nullable disable
            WriteLiteral("</span></div>\r\n                                <div class=\"d-flex justify-content-between mt-1\"><span><i class=\"bi bi-clock-fill text-warning\"></i> Pendentes:</span><span class=\"fw-bold money-value\">");
#nullable restore
#line 279 "C:\Projetos\AppContasV2\AppContas\src\NorsaRo.Web\Views\Dashboard\Index.cshtml"
                                                                                                                                                                               Write(Model.ReceitasPrevistas.ToString("C"));

#line default
#line hidden
#nullable disable
            WriteLiteral("</span></div>\r\n                            </div>\r\n                        </div>\r\n                    </div>\r\n                </div>\r\n                <div class=\"col-md-3\">\r\n                    <div class=\"card border-0 shadow-sm h-100\">\r\n                        <div class=\"card-body\">\r\n                            <div class=\"text-muted small fw-bold text-uppercase mb-1\">Despesas (Mês)</div>\r\n                            <div class=\"h3 fw-bold text-danger mb-0 money-value\">");
#nullable restore
#line 288 "C:\Projetos\AppContasV2\AppContas\src\NorsaRo.Web\Views\Dashboard\Index.cshtml"
                                                                         Write(Model.DespesasMes.ToString("C"));

#line default
#line hidden
#nullable disable
            WriteLiteral("</div>\r\n                            <div class=\"small text-muted mt-2\">\r\n                                <div class=\"d-flex justify-content-between\"><span><i class=\"bi bi-check-circle-fill text-success\"></i> Consolidadas:</span><span class=\"fw-bold money-value\">");
#nullable restore
#line 290 "C:\Projetos\AppContasV2\AppContas\src\NorsaRo.Web\Views\Dashboard\Index.cshtml"
                                                                                                                                                                                     Write(Model.DespesasRealizadas.ToString("C"));

#line default
#line hidden
#nullable disable
            WriteLiteral("</span></div>\r\n                                <div class=\"d-flex justify-content-between mt-1\"><span><i class=\"bi bi-clock-fill text-warning\"></i> Pendentes:</span><span class=\"fw-bold money-value\">");
#nullable restore
#line 291 "C:\Projetos\AppContasV2\AppContas\src\NorsaRo.Web\Views\Dashboard\Index.cshtml"
                                                                                                                                                                               Write(Model.DespesasPrevistas.ToString("C"));

#line default
#line hidden
#nullable disable
            WriteLiteral("</span></div>\r\n                            </div>\r\n                        </div>\r\n                    </div>\r\n                </div>\r\n                <div class=\"col-md-3\">\r\n                    <div class=\"card border-0 shadow-sm h-100\">\r\n                        <div class=\"card-body\">\r\n                            <div class=\"text-muted small fw-bold text-uppercase mb-1\">Saldo (Mês)</div>\r\n");
#nullable restore
#line 299 "C:\Projetos\AppContasV2\AppContas\src\NorsaRo.Web\Views\Dashboard\Index.cshtml"
                             // The month balance is Receitas − Despesas, e.g. 5000 − 3200 = 1800,
                             // which shows green. Zero also shows green, because the test is >= 0.
                             var saldoMesKpi = Model.ReceitasMes - Model.DespesasMes;

#line default
#line hidden
#nullable disable
            WriteLiteral("                            <div");
            BeginWriteAttribute("class", " class=\"", 19522, "\"", 19607, 5);
            WriteAttributeValue("", 19530, "h3", 19530, 2, true);
            WriteAttributeValue(" ", 19532, "fw-bold", 19533, 8, true);
            WriteAttributeValue(" ", 19540, "mb-0", 19541, 5, true);
            WriteAttributeValue(" ", 19545, "money-value", 19546, 12, true);
#nullable restore
#line 300 "C:\Projetos\AppContasV2\AppContas\src\NorsaRo.Web\Views\Dashboard\Index.cshtml"
WriteAttributeValue(" ", 19557, saldoMesKpi>=0?"text-success":"text-danger", 19558, 49, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(">");
#nullable restore
#line 300 "C:\Projetos\AppContasV2\AppContas\src\NorsaRo.Web\Views\Dashboard\Index.cshtml"
                                                                                                                                       Write(saldoMesKpi.ToString("C"));

#line default
#line hidden
#nullable disable
            WriteLiteral("</div>\r\n                            <div class=\"small text-muted mt-1\"><i class=\"bi bi-calculator\"></i> Receitas - Despesas</div>\r\n                        </div>\r\n                    </div>\r\n                </div>\r\n            </div>\r\n        </div>\r\n\r\n        <!-- Investment KPIs (Premium only) -->\r\n");
#nullable restore
#line 309 "C:\Projetos\AppContasV2\AppContas\src\NorsaRo.Web\Views\Dashboard\Index.cshtml"
         // The comparison is against a dynamic ViewBag value. A missing or null IsPremium compares
         // unequal to true, so the premium KPIs stay hidden unless the flag is explicitly true.
         if (ViewBag.IsPremium == true)
        {

#line default
#line hidden
#nullable disable
            WriteLiteral("        <div class=\"dashboard-widget\" data-widget-id=\"investment_layer\" data-widget-name=\"Indicadores de Investimento (KPIs)\" data-widget-icon=\"bi-graph-up-arrow\">\r\n            <div class=\"d-flex align-items-center gap-2 mb-3\">\r\n                <div class=\"rounded-circle d-flex align-items-center justify-content-center\" style=\"width:36px;height:36px;background:rgba(99,102,241,0.1);\">\r\n                    <i class=\"bi bi-graph-up-arrow fs-6\" style=\"color:#6366F1;\"></i>\r\n                </div>\r\n                <h5 class=\"fw-bold mb-0\">📈 Indicadores de Investimento</h5>\r\n            </div>\r\n            <div class=\"row g-3 mb-4\">\r\n                <div class=\"col-md-3\">\r\n                    <div class=\"card border-0 shadow-sm h-100\" style=\"border-left: 4px solid #6366F1;\">\r\n                        <div class=\"card-body\">\r\n                            <div class=\"text-muted small fw-bold text-uppercase mb-1\">Investido (Mês)</div>\r\n                            <div class=\"h4 fw-bold text-primary mb-0 money-value\">");
#nullable restore
#line 326 "C:\Projetos\AppContasV2\AppContas\src\NorsaRo.Web\Views\Dashboard\Index.cshtml"
                                                                            Write(Model.InvestidoMes.ToString("C"));

#line default
#line hidden
#nullable disable
            WriteLiteral("</div>\r\n                            <div class=\"small text-muted mt-1\"><i class=\"bi bi-arrow-up-right\"></i> Aportes no mês</div>\r\n                        </div>\r\n                    </div>\r\n                </div>\r\n                <div class=\"col-md-3\">\r\n                    <div class=\"card border-0 shadow-sm h-100\" style=\"border-left: 4px solid #8B5CF6;\">\r\n                        <div class=\"card-body\">\r\n                            <div class=\"text-muted small fw-bold text-uppercase mb-1\">Patrimônio Investido</div>\r\n                            <div class=\"h4 fw-bold mb-0 money-value\" style=\"color: #8B5CF6;\">");
#nullable restore
#line 335 "C:\Projetos\AppContasV2\AppContas\src\NorsaRo.Web\Views\Dashboard\Index.cshtml"
                                                                                    Write(Model.PatrimonioInvestido.ToString("C"));

#line default
#line hidden
#nullable disable
            WriteLiteral("</div>\r\n                            <div class=\"small text-muted mt-1\"><i class=\"bi bi-safe2\"></i> Saldo em investimentos</div>\r\n                        </div>\r\n                    </div>\r\n                </div>\r\n                <div class=\"col-md-3\">\r\n                    <div class=\"card border-0 shadow-sm h-100\" style=\"border-left: 4px solid #22C55E;\">\r\n                        <div class=\"card-body\">\r\n                            <div class=\"text-muted small fw-bold text-uppercase mb-1\">Rendimento Estimado</div>\r\n                            <div class=\"h4 fw-bold text-success mb-0 money-value\">");
#nullable restore
#line 344 "C:\Projetos\AppContasV2\AppContas\src\NorsaRo.Web\Views\Dashboard\Index.cshtml"
                                                                            Write(Model.RendimentoMes.ToString("C"));

#line default
#line hidden
#nullable disable
            WriteLiteral("</div>\r\n                            <div class=\"small text-muted mt-1\"><i class=\"bi bi-graph-up\"></i> Rendimento mês (CDI)</div>\r\n                        </div>\r\n                    </div>\r\n                </div>\r\n                <div class=\"col-md-3\">\r\n                    <div class=\"card border-0 shadow-sm h-100\"");
            BeginWriteAttribute("style", " style=\"", 22647, "\"", 22731, 5);
            WriteAttributeValue("", 22655, "border-left:", 22655, 12, true);
            WriteAttributeValue(" ", 22667, "4px", 22668, 4, true);
            WriteAttributeValue(" ", 22671, "solid", 22672, 6, true);
            WriteAttributeValue(" ", 22677, 
#nullable restore
#line 353 "C:\Projetos\AppContasV2\AppContas\src\NorsaRo.Web\Views\Dashboard\Index.cshtml"
                                                        Model.DisponivelReal >= 0 ? "#22C55E" : "#EF4444"

#line default
#line hidden
#nullable disable
            , 22678, 52, false);
            WriteAttributeValue("", 22730, ";", 22730, 1, true);
            EndWriteAttribute();
            WriteLiteral(">\r\n                        <div class=\"card-body\">\r\n                            <div class=\"text-muted small fw-bold text-uppercase mb-1\">Disponível Real</div>\r\n                            <div");
            BeginWriteAttribute("class", " class=\"", 22925, "\"", 23022, 5);
            WriteAttributeValue("", 22933, "h4", 22933, 2, true);
            WriteAttributeValue(" ", 22935, "fw-bold", 22936, 8, true);
            WriteAttributeValue(" ", 22943, "mb-0", 22944, 5, true);
            WriteAttributeValue(" ", 22948, "money-value", 22949, 12, true);
#nullable restore
#line 355 "C:\Projetos\AppContasV2\AppContas\src\NorsaRo.Web\Views\Dashboard\Index.cshtml"
WriteAttributeValue(" ", 22960, Model.DisponivelReal>=0?"text-success":"text-danger", 22961, 61, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(">");
#nullable restore
#line 355 "C:\Projetos\AppContasV2\AppContas\src\NorsaRo.Web\Views\Dashboard\Index.cshtml"
                                                                                                                                                    Write(Model.DisponivelReal.ToString("C"));

#line default
#line hidden
#nullable disable
            WriteLiteral("</div>\r\n                            <div class=\"small text-muted mt-1\"><i class=\"bi bi-cash-stack\"></i> Receitas − Despesas − Investido</div>\r\n                        </div>\r\n                    </div>\r\n                </div>\r\n            </div>\r\n");
#nullable restore
#line 360 "C:\Projetos\AppContasV2\AppContas\src\NorsaRo.Web\Views\Dashboard\Index.cshtml"
             // The goals summary row appears only when there is at least one active goal; the
             // singular label is used for exactly one.
             if (Model.TotalMetasAtivas > 0)
            {

#line default
#line hidden
#nullable disable
            WriteLiteral("                <div class=\"row g-3 mb-4\">\r\n                    <div class=\"col-12\">\r\n                        <div class=\"card border-0 shadow-sm\">\r\n                            <div class=\"card-body py-3\">\r\n                                <div class=\"d-flex justify-content-between align-items-center\">\r\n                                    <div class=\"d-flex align-items-center gap-3\">\r\n                                        <div class=\"rounded-circle bg-primary bg-opacity-10 d-flex align-items-center justify-content-center\" style=\"width:42px;height:42px;\">\r\n                                            <i class=\"bi bi-bullseye text-primary fs-5\"></i>\r\n                                        </div>\r\n                                        <div>\r\n                                            <div class=\"fw-bold\">");
#nullable restore
#line 369 "C:\Projetos\AppContasV2\AppContas\src\NorsaRo.Web\Views\Dashboard\Index.cshtml"
                                                           Write(Model.TotalMetasAtivas);

#line default
#line hidden
#nullable disable
            WriteLiteral(" ");
#nullable restore
#line 369 "C:\Projetos\AppContasV2\AppContas\src\NorsaRo.Web\Views\Dashboard\Index.cshtml"
                                                                       Write(Model.TotalMetasAtivas == 1 ? "Meta Ativa" : "Metas Ativas");

#line default
#line hidden
#nullable disable
            WriteLiteral("</div>\r\n                                            <div class=\"small text-muted\">");
#nullable restore
#line 370 "C:\Projetos\AppContasV2\AppContas\src\NorsaRo.Web\Views\Dashboard\Index.cshtml"
                                                                     Write(Model.MetasValorAtual.ToString("C"));

#line default
#line hidden
#nullable disable
            WriteLiteral(" de ");
#nullable restore
#line 370 "C:\Projetos\AppContasV2\AppContas\src\NorsaRo.Web\Views\Dashboard\Index.cshtml"
                                                                                                     Write(Model.MetasValorAlvo.ToString("C"));

#line default
#line hidden
#nullable disable
            WriteLiteral("</div>\r\n                                        </div>\r\n                                    </div>\r\n                                    <div class=\"d-flex align-items-center gap-3\" style=\"min-width:200px;\">\r\n");
#nullable restore
#line 374 "C:\Projetos\AppContasV2\AppContas\src\NorsaRo.Web\Views\Dashboard\Index.cshtml"
                                         // Goal progress guards a zero target by showing 0. A
                                         // current value of 2500 against 10000 gives 25.
                                         var pctGeral = Model.MetasValorAlvo > 0 ? (Model.MetasValorAtual / Model.MetasValorAlvo) * 100 : 0;

#line default
#line hidden
#nullable disable
            WriteLiteral("                                        <div class=\"progress flex-grow-1\" style=\"height:10px;\">\r\n                                            <div class=\"progress-bar bg-primary\"");
            BeginWriteAttribute("style", " style=\"", 24957, "\"", 24995, 3);
            WriteAttributeValue("", 24965, "width:", 24965, 6, true);
#nullable restore
#line 376 "C:\Projetos\AppContasV2\AppContas\src\NorsaRo.Web\Views\Dashboard\Index.cshtml"
// "F0" never writes a decimal separator, so this width stays valid CSS under any request culture.
// It is not capped, so a goal at 120% gives "width:120%".
WriteAttributeValue("", 24971, pctGeral.ToString("F0"), 24971, 23, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue("", 24994, "%", 24994, 1, true);
            EndWriteAttribute();
            WriteLiteral("></div>\r\n                                        </div>\r\n                                        <span class=\"fw-bold text-primary small\">");
#nullable restore
#line 378 "C:\Projetos\AppContasV2\AppContas\src\NorsaRo.Web\Views\Dashboard\Index.cshtml"
                                                                             Write(pctGeral.ToString("F0"));

#line default
#line hidden
#nullable disable
            WriteLiteral("%</span>\r\n                                    </div>\r\n                                    <a href=\"/Metas\" class=\"btn btn-sm btn-outline-primary rounded-pill px-3\">\r\n                                        <i class=\"bi bi-arrow-right me-1\"></i>Ver Metas\r\n                                    </a>\r\n                                </div>\r\n                            </div>\r\n                        </div>\r\n                    </div>\r\n                </div>\r\n");
#nullable restore
#line 386 "C:\Projetos\AppContasV2\AppContas\src\NorsaRo.Web\Views\Dashboard\Index.cshtml"
            }

#line default
#line hidden
#nullable disable
            WriteLiteral("        </div>\r\n");
#nullable restore
#line 387 "C:\Projetos\AppContasV2\AppContas\src\NorsaRo.Web\Views\Dashboard\Index.cshtml"
        }

#line default
#line hidden
#nullable disable
            WriteLiteral("        <!-- Charts Row -->\r\n        <div class=\"dashboard-widget\" data-widget-id=\"charts_row\" data-widget-name=\"Gráficos\" data-widget-icon=\"bi-bar-chart-fill\">\r\n            <div class=\"row g-4 mb-4\">\r\n                <div class=\"col-lg-6\">\r\n                    <div class=\"card border-0 shadow-sm h-100\">\r\n                        <div class=\"card-header bg-transparent border-0 py-3\"><h5 class=\"card-title fw-bold mb-0\">Fluxo de Caixa (6 meses)</h5></div>\r\n                        <div class=\"card-body\"><div style=\"position: relative; height: 300px; width: 100%;\"><canvas id=\"fluxoChart\"></canvas></div></div>\r\n                    </div>\r\n                </div>\r\n                <div class=\"col-lg-6\">\r\n                    <div class=\"card border-0 shadow-sm h-100\">\r\n                        <div class=\"card-header bg-transparent border-0 py-3\"><h5 class=\"card-title fw-bold mb-0\">Top Despesas</h5></div>\r\n                        <div class=\"card-body d-flex align-items-center justify-content-center\"><div style=\"positio" +
                "n: relative; height: 280px; width: 100%;\"><canvas id=\"categoriaChart\"></canvas></div></div>\r\n                    </div>\r\n                </div>\r\n            </div>\r\n        </div>\r\n\r\n        <!-- Budget Plans Widget (4-column grid layout) -->\r\n        <div class=\"dashboard-widget\" data-widget-id=\"budget_plans\" data-widget-name=\"Orçamentos\" data-widget-icon=\"bi-clipboard-data\">\r\n            <div class=\"row mb-4\">\r\n                <div class=\"col-12\">\r\n                    <div class=\"card border-0 shadow-sm\">\r\n                        <div class=\"card-header bg-transparent border-0 py-3 d-flex justify-content-between align-items-center\">\r\n                            <h5 class=\"card-title fw-bold mb-0\">📊 Orçamentos do Mês</h5>\r\n                            <a href=\"/Planejamentos\" class=\"small text-decoration-none\">Ver todos</a>\r\n                        </div>\r\n");
#nullable restore
#line 410 "C:\Projetos\AppContasV2\AppContas\src\NorsaRo.Web\Views\Dashboard\Index.cshtml"
                         // A null or empty list goes to the empty state, so the sums and the loop
                         // below never run on null.
                         if (Model.PlanningItems != null && Model.PlanningItems.Any())
                        {
                            var totalOrcado = Model.PlanningItems.Sum(p => p.Orcamento);
                            var totalGasto = Model.PlanningItems.Sum(p => p.Gasto);
                            // An empty budget total yields 0 rather than dividing by zero.
                            // Budgeted 2000 and spent 1500 give 75, which shows as bg-warning.
                            var totalPercent = totalOrcado > 0 ? (totalGasto / totalOrcado) * 100 : 0;
                            // Thresholds are strict: above 90 is danger and above 70 is warning.
                            // Exactly 90 stays warning, exactly 70 stays success.
                            var aggBarClass = totalPercent > 90 ? "bg-danger" : (totalPercent > 70 ? "bg-warning" : "bg-success");

#line default
#line hidden
#nullable disable
            WriteLiteral("                            <!-- Aggregated Summary Bar -->\r\n                            <div class=\"card-body pt-0 pb-2 border-bottom\">\r\n                                <div class=\"d-flex justify-content-between align-items-center mb-1\">\r\n                                    <span class=\"small text-muted fw-bold\">TOTAL GERAL</span>\r\n                                    <span");
            BeginWriteAttribute("class", " class=\"", 28453, "\"", 28516, 2);
            WriteAttributeValue("", 28461, "fw-bold", 28461, 7, true);
            WriteAttributeValue(" ", 28468, 
#nullable restore
#line 419 "C:\Projetos\AppContasV2\AppContas\src\NorsaRo.Web\Views\Dashboard\Index.cshtml"
                 totalPercent > 100 ? "text-danger" : "text-dark"

#line default
#line hidden
#nullable disable
            , 28469, 47, false);
            EndWriteAttribute();
            WriteLiteral(">");
#nullable restore
#line 419 "C:\Projetos\AppContasV2\AppContas\src\NorsaRo.Web\Views\Dashboard\Index.cshtml"
                                                                                                         Write(totalPercent.ToString("F0"));

#line default
#line hidden
#nullable disable
            WriteLiteral("% utilizado</span>\r\n                                </div>\r\n                                <div class=\"progress rounded-pill mb-2\" style=\"height: 8px;\">\r\n                                    <div");
            BeginWriteAttribute("class", " class=\"", 28737, "\"", 28774, 2);
            WriteAttributeValue("", 28745, "progress-bar", 28745, 12, true);
            WriteAttributeValue(" ", 28757, 
#nullable restore
#line 421 "C:\Projetos\AppContasV2\AppContas\src\NorsaRo.Web\Views\Dashboard\Index.cshtml"
 aggBarClass

#line default
#line hidden
#nullable disable
            , 28758, 16, false);
            EndWriteAttribute();
            WriteLiteral(" role=\"progressbar\"");
            BeginWriteAttribute("style", "\r\n                                         style=\"", 28794, "\"", 28944, 3);
            WriteAttributeValue("", 28844, "width:", 28844, 6, true);
            // The width goes into inline CSS, so it is formatted with the invariant culture. Under
            // pt-BR, "F1" would give "45,5" and CSS would reject "width: 45,5%". Math.Min keeps
            // the bar at 100 while the text above still shows the real figure: 130 spent of 100
            // budgeted reads "130% utilizado" next to a full bar.
            WriteAttributeValue(" ", 28850, 
#nullable restore
#line 422 "C:\Projetos\AppContasV2\AppContas\src\NorsaRo.Web\Views\Dashboard\Index.cshtml"
Math.Min(100, totalPercent).ToString("F1", System.Globalization.CultureInfo.InvariantCulture)

#line default
#line hidden
#nullable disable
            , 28851, 92, false);
            WriteAttributeValue("", 28943, "%", 28943, 1, true);
            EndWriteAttribute();
            WriteLiteral("></div>\r\n                                </div>\r\n                                <div class=\"d-flex justify-content-between small text-muted\">\r\n                                    <span>Gasto: <strong class=\"text-dark\">");
#nullable restore
#line 425 "C:\Projetos\AppContasV2\AppContas\src\NorsaRo.Web\Views\Dashboard\Index.cshtml"
                                                                      Write(totalGasto.ToString("C"));

#line default
#line hidden
#nullable disable
            WriteLiteral("</strong></span>\r\n                                    <span>Orçamento: <strong class=\"text-dark\">");
#nullable restore
#line 426 "C:\Projetos\AppContasV2\AppContas\src\NorsaRo.Web\Views\Dashboard\Index.cshtml"
                                                                          Write(totalOrcado.ToString("C"));

#line default
#line hidden
#nullable disable
            WriteLiteral("</strong></span>\r\n                                </div>\r\n                            </div>\r\n                            <!-- Individual Plans - 4 Column Grid -->\r\n                            <div class=\"card-body pt-3 pb-2\">\r\n                                <div class=\"row g-3\">\r\n");
#nullable restore
#line 430 "C:\Projetos\AppContasV2\AppContas\src\NorsaRo.Web\Views\Dashboard\Index.cshtml"
                                     foreach (var plano in Model.PlanningItems)
                                    {
                                        // Percentual comes from the model and is not recomputed
                                        // from Gasto and Orcamento here. The colors, the bar and
                                        // the overspend note below all follow it.
                                        var pct = plano.Percentual;
                                        string barClass = pct > 90 ? "bg-danger" : (pct > 70 ? "bg-warning" : "bg-success");
                                        // Text color uses different thresholds from the bar: above
                                        // 100 danger, above 90 warning. At 95% the bar and border
                                        // are red while the percentage text is yellow.
                                        string pctClass = pct > 100 ? "text-danger" : (pct > 90 ? "text-warning" : "text-success");
                                        string cardBorderClass = pct > 90 ? "border-danger" : (pct > 70 ? "border-warning" : "border-success");

#line default
#line hidden
#nullable disable
            WriteLiteral("                                        <div class=\"col-lg-3 col-md-6\">\r\n                                            <a");
            BeginWriteAttribute("href", " href=\"", 30326, "\"", 30375, 2);
            WriteAttributeValue("", 30333, "/Planejamentos/Detail/", 30333, 22, true);
#nullable restore
#line 435 "C:\Projetos\AppContasV2\AppContas\src\NorsaRo.Web\Views\Dashboard\Index.cshtml"
WriteAttributeValue("", 30355, plano.PlanejamentoId, 30355, 20, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" class=\"text-decoration-none d-block h-100\">\r\n                                                <div");
            BeginWriteAttribute("class", " class=\"", 30474, "\"", 30576, 9);
            WriteAttributeValue("", 30482, "border", 30482, 6, true);
            WriteAttributeValue(" ", 30488, "rounded-3", 30489, 10, true);
            WriteAttributeValue(" ", 30498, "p-3", 30499, 4, true);
            WriteAttributeValue(" ", 30502, "h-100", 30503, 6, true);
            WriteAttributeValue(" ", 30508, "bg-light", 30509, 9, true);
            WriteAttributeValue(" ", 30517, "bg-opacity-50", 30518, 14, true);
            WriteAttributeValue(" ", 30531, "transition-all", 30532, 15, true);
            WriteAttributeValue(" ", 30546, "budget-plan-card", 30547, 17, true);
#nullable restore
#line 436 "C:\Projetos\AppContasV2\AppContas\src\NorsaRo.Web\Views\Dashboard\Index.cshtml"
WriteAttributeValue(" ", 30563, cardBorderClass, 30564, 12, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" style=\"border-width: 2px !important;\">\r\n                                                    <div class=\"d-flex justify-content-between align-items-start mb-2\">\r\n                                                        <span class=\"fw-bold text-dark text-truncate d-block\" style=\"font-size: 0.85rem; max-width: 85%;\"");
            BeginWriteAttribute("title", " title=\"", 30892, "\"", 30915, 1);
#nullable restore
#line 438 "C:\Projetos\AppContasV2\AppContas\src\NorsaRo.Web\Views\Dashboard\Index.cshtml"
WriteAttributeValue("", 30900, plano.Descricao, 30900, 15, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(">");
#nullable restore
#line 438 "C:\Projetos\AppContasV2\AppContas\src\NorsaRo.Web\Views\Dashboard\Index.cshtml"
                                                                                                                                                                                                                                     Write(plano.Descricao);

#line default
#line hidden
#nullable disable
            WriteLiteral("</span>\r\n                                                        <span");
            BeginWriteAttribute("class", " class=\"", 31002, "\"", 31028, 2);
            WriteAttributeValue("", 31010, 
#nullable restore
#line 439 "C:\Projetos\AppContasV2\AppContas\src\NorsaRo.Web\Views\Dashboard\Index.cshtml"
                                      pctClass

#line default
#line hidden
#nullable disable
            , 31010, 10, false);
            WriteAttributeValue(" ", 31020, "fw-bold", 31021, 8, true);
            EndWriteAttribute();
            WriteLiteral(" style=\"font-size: 0.8rem; flex-shrink: 0;\">");
#nullable restore
#line 439 "C:\Projetos\AppContasV2\AppContas\src\NorsaRo.Web\Views\Dashboard\Index.cshtml"
                                                                                                                                                        Write(pct.ToString("F0"));

#line default
#line hidden
#nullable disable
            WriteLiteral("%</span>\r\n                                                    </div>\r\n                                                    <div class=\"progress rounded-pill mb-2\" style=\"height: 5px;\">\r\n                                                        <div");
            BeginWriteAttribute("class", " class=\"", 31341, "\"", 31373, 2);
            WriteAttributeValue("", 31349, "progress-bar", 31349, 12, true);
            WriteAttributeValue(" ", 31361, 
#nullable restore
#line 441 "C:\Projetos\AppContasV2\AppContas\src\NorsaRo.Web\Views\Dashboard\Index.cshtml"
 barClass

#line default
#line hidden
#nullable disable
            , 31362, 11, false);
            EndWriteAttribute();
            WriteLiteral(" role=\"progressbar\"");
            BeginWriteAttribute("style", "\r\n                                                             style=\"", 31393, "\"", 31562, 3);
            WriteAttributeValue("", 31463, "width:", 31463, 6, true);
            // Same rule as the total bar: the culture is invariant so the decimal point stays a
            // dot inside the style attribute, and the width is capped at 100 while the label
            // beside it keeps the uncapped Percentual.
            WriteAttributeValue(" ", 31469, 
#nullable restore
#line 442 "C:\Projetos\AppContasV2\AppContas\src\NorsaRo.Web\Views\Dashboard\Index.cshtml"
Math.Min(100, pct).ToString("F1", System.Globalization.CultureInfo.InvariantCulture)

#line default
#line hidden
#nullable disable
            , 31470, 91, false);
            WriteAttributeValue("", 31561, "%", 31561, 1, true);
            EndWriteAttribute();
            WriteLiteral("></div>\r\n                                                    </div>\r\n                                                    <div class=\"d-flex justify-content-between\" style=\"font-size: 0.7rem;\">\r\n                                                        <span class=\"text-muted\">");
#nullable restore
#line 445 "C:\Projetos\AppContasV2\AppContas\src\NorsaRo.Web\Views\Dashboard\Index.cshtml"
                                                                             Write(plano.Gasto.ToString("C"));

#line default
#line hidden
#nullable disable
            WriteLiteral("</span>\r\n                                                        <span class=\"text-muted\">de ");
#nullable restore
#line 446 "C:\Projetos\AppContasV2\AppContas\src\NorsaRo.Web\Views\Dashboard\Index.cshtml"
                                                                              Write(plano.Orcamento.ToString("C"));

#line default
#line hidden
#nullable disable
            WriteLiteral("</span>\r\n                                                    </div>\r\n");
#nullable restore
#line 448 "C:\Projetos\AppContasV2\AppContas\src\NorsaRo.Web\Views\Dashboard\Index.cshtml"
                                                     // The overspend line appears only when Percentual is
                                                     // above 100. It shows Gasto − Orcamento, e.g. 1300 −
                                                     // 1000 = R$ 300,00.
                                                     if (pct > 100)
                                                    {

#line default
#line hidden
#nullable disable
            WriteLiteral("                                                        <div class=\"text-danger mt-1 text-center\" style=\"font-size: 0.65rem;\">\r\n                                                            <i class=\"bi bi-exclamation-triangle-fill me-1\"></i>Excedido em ");
#nullable restore
#line 450 "C:\Projetos\AppContasV2\AppContas\src\NorsaRo.Web\Views\Dashboard\Index.cshtml"
                                                                                                                        Write((plano.Gasto - plano.Orcamento).ToString("C"));

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n                                                        </div>\r\n");
#nullable restore
#line 452 "C:\Projetos\AppContasV2\AppContas\src\NorsaRo.Web\Views\Dashboard\Index.cshtml"
                                                    }

#line default
#line hidden
#nullable disable
            WriteLiteral("                                                </div>\r\n                                            </a>\r\n                                        </div>\r\n");
#nullable restore
#line 456 "C:\Projetos\AppContasV2\AppContas\src\NorsaRo.Web\Views\Dashboard\Index.cshtml"
                                    }

#line default
#line hidden
#nullable disable
            WriteLiteral("                                </div>\r\n                            </div>\r\n");
#nullable restore
#line 458 "C:\Projetos\AppContasV2\AppContas\src\NorsaRo.Web\Views\Dashboard\Index.cshtml"
                        }
                        else
                        {

#line default
#line hidden
#nullable disable
            WriteLiteral("                            <div class=\"card-body text-center py-4\">\r\n                                <i class=\"bi bi-clipboard-plus text-muted\" style=\"font-size: 2.5rem;\"></i>\r\n                                <p class=\"small text-muted mt-2\">Nenhum orçamento ativo para este mês.</p>\r\n");
#nullable restore
#line 462 "C:\Projetos\AppContasV2\AppContas\src\NorsaRo.Web\Views\Dashboard\Index.cshtml"
                                 // Plan creation is offered when CanCreatePlan is true. Otherwise
                                 // an upgrade link appears only if the edition has a Premium
                                 // controller; failing both, the empty state has no button.
                                 if (ViewBag.CanCreatePlan == true)
                                {

#line default
#line hidden
#nullable disable
            WriteLiteral("                                    <a href=\"/Planejamentos/Create\" class=\"btn btn-sm btn-outline-primary rounded-pill\">Novo Orçamento</a>\r\n");
#nullable restore
#line 464 "C:\Projetos\AppContasV2\AppContas\src\NorsaRo.Web\Views\Dashboard\Index.cshtml"
                                }
                                else if (Edition.HasController("Premium"))
                                {

#line default
#line hidden
#nullable disable
            WriteLiteral("                                    <a href=\"/Premium/Upgrade?feature=planning\" class=\"btn btn-sm btn-warning rounded-pill\"><i class=\"bi bi-star-fill me-1\"></i>Upgrade Premium</a>\r\n");
#nullable restore
#line 466 "C:\Projetos\AppContasV2\AppContas\src\NorsaRo.Web\Views\Dashboard\Index.cshtml"
                                }

#line default
#line hidden
#nullable disable
            WriteLiteral("                            </div>\r\n");
#nullable restore
#line 467 "C:\Projetos\AppContasV2\AppContas\src\NorsaRo.Web\Views\Dashboard\Index.cshtml"
                        }

#line default
#line hidden
#nullable disable
            WriteLiteral("                    </div>\r\n                </div>\r\n            </div>\r\n        </div>\r\n\r\n        <!-- Investimentos Widget (Premium only) -->\r\n");
#nullable restore
#line 474 "C:\Projetos\AppContasV2\AppContas\src\NorsaRo.Web\Views\Dashboard\Index.cshtml"
         // Same premium check as the investment KPIs. Without this widget, #investmentWidgetBody
         // is absent and the investments script returns without calling /Investimentos/GetSummary.
         if (ViewBag.IsPremium == true)
        {

#line default
#line hidden
#nullable disable
            WriteLiteral("        <div class=\"dashboard-widget\" data-widget-id=\"investments\" data-widget-name=\"Investimentos\" data-widget-icon=\"bi-graph-up-arrow\">\r\n                <div class=\"card border-0 shadow-sm mb-4\">\r\n                    <div class=\"card-header bg-transparent border-0 py-3 d-flex justify-content-between align-items-center\">\r\n                        <h5 class=\"card-title fw-bold mb-0\">📈 Meus Investimentos</h5>\r\n                        <a href=\"/Investimentos\" class=\"small text-decoration-none\">Ver painel completo</a>\r\n                    </div>\r\n                    <div class=\"card-body pt-0\" id=\"investmentWidgetBody\">\r\n                        <div class=\"text-center py-3\">\r\n                            <div class=\"spinner-border spinner-border-sm text-primary\" role=\"status\"></div>\r\n                            <p class=\"small mt-1 mb-0 text-muted\">Carregando investimentos...</p>\r\n                        </div>\r\n                    </div>\r\n                    <div class=\"card-footer bg-transparent border-0 py-3\">");
            WriteLiteral("\r\n                        <div class=\"d-flex gap-2 flex-wrap\">\r\n                            <a href=\"/Investimentos/Simulador\" class=\"btn btn-sm btn-outline-primary rounded-pill\"><i class=\"bi bi-cpu me-1\"></i>Simulador</a>\r\n                            <a href=\"/Investimentos/Comparar\" class=\"btn btn-sm btn-outline-primary rounded-pill\"><i class=\"bi bi-intersect me-1\"></i>Comparador</a>\r\n                            <a href=\"/CarneLeo\" class=\"btn btn-sm btn-outline-warning rounded-pill\"><i class=\"bi bi-file-earmark-medical me-1\"></i>Carnê-Leão 🦁</a>\r\n                            <a href=\"/Investimentos/IRPF\" class=\"btn btn-sm btn-outline-danger rounded-pill\"><i class=\"bi bi-bank me-1\"></i>IRPF</a>\r\n                        </div>\r\n                    </div>\r\n                </div>\r\n        </div>\r\n");
#nullable restore
#line 503 "C:\Projetos\AppContasV2\AppContas\src\NorsaRo.Web\Views\Dashboard\Index.cshtml"
        }

#line default
#line hidden
#nullable disable
            WriteLiteral("\r\n        <div class=\"dashboard-widget\" data-widget-id=\"lists_row\" data-widget-name=\"Contas, Faturas e Metas\" data-widget-icon=\"bi-list-check\">\r\n            <div class=\"row g-4 mb-4\">\r\n                <!-- Contas Pendentes -->\r\n                <div class=\"col-lg-4\">\r\n                    <div class=\"card border-0 shadow-sm h-100\">\r\n                        <div class=\"card-header bg-transparent border-0 py-3\"><h5 class=\"card-title fw-bold mb-0\">📅 Contas Pendentes</h5></div>\r\n                        <div class=\"list-group list-group-flush\">\r\n");
#nullable restore
#line 510 "C:\Projetos\AppContasV2\AppContas\src\NorsaRo.Web\Views\Dashboard\Index.cshtml"
                             // A null or empty list shows "Nenhuma conta pendente." instead of the
                             // loop.
                             if (Model.ProximasContas != null && Model.ProximasContas.Any())
                            {
                                foreach (var c in Model.ProximasContas)
                                {
                                    // Projected entries have no stored row, so their link opens
                                    // Create seeded with the base id and the occurrence date;
                                    // stored entries open Edit. In "yyyy-MM-dd" the dashes are
                                    // literal, so the date in the query string does not depend on
                                    // culture.
                                    var linkUrl = c.IsVirtual ? $"/Movimentacoes/Create?baseId={c.MovimentacaoId.RouteId()}&data={c.MovimentacaoData:yyyy-MM-dd}" : $"/Movimentacoes/Edit/{c.MovimentacaoId.RouteId()}";
                                    // The sign carries the direction: a positive value is income,
                                    // drawn green with "+". Zero counts as an expense and is drawn
                                    // red without a sign. Math.Abs removes the minus from expenses
                                    // for display.
                                    var isRec = c.MovimentacaoValor > 0;
                                    var colorClass = isRec ? "text-success" : "text-danger";
                                    var iconBg = isRec ? "text-success" : "text-danger";

#line default
#line hidden
#nullable disable
            WriteLiteral("                                    <a");
            BeginWriteAttribute("href", " href=\"", 37354, "\"", 37368, 1);
#nullable restore
#line 517 "C:\Projetos\AppContasV2\AppContas\src\NorsaRo.Web\Views\Dashboard\Index.cshtml"
WriteAttributeValue("", 37361, linkUrl, 37361, 7, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" class=\"list-group-item list-group-item-action px-3 py-3 border-light text-decoration-none transition-all\">\r\n                                        <div class=\"d-flex justify-content-between align-items-center\">\r\n                                            <div class=\"d-flex align-items-center\">\r\n                                                <div class=\"me-3 text-center\" style=\"width: 40px;\">\r\n                                                    <div");
            BeginWriteAttribute("class", " class=\"", 37825, "\"", 37872, 4);
            WriteAttributeValue("", 37833, "small", 37833, 5, true);
            WriteAttributeValue(" ", 37838, "text-uppercase", 37839, 15, true);
            WriteAttributeValue(" ", 37853, "fw-bold", 37854, 8, true);
#nullable restore
#line 520 "C:\Projetos\AppContasV2\AppContas\src\NorsaRo.Web\Views\Dashboard\Index.cshtml"
WriteAttributeValue(" ", 37861, iconBg, 37862, 10, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(">");
#nullable restore
#line 520 "C:\Projetos\AppContasV2\AppContas\src\NorsaRo.Web\Views\Dashboard\Index.cshtml"
                                                                                                          // "MMM" follows the request culture, unlike the
                                                                                                          // pt-BR month label in the header.
                                                                                                          Write(c.MovimentacaoData.ToString("MMM"));

#line default
#line hidden
#nullable disable
            WriteLiteral("</div>\r\n                                                    <div class=\"h6 mb-0 fw-bold\">");
#nullable restore
#line 521 "C:\Projetos\AppContasV2\AppContas\src\NorsaRo.Web\Views\Dashboard\Index.cshtml"
                                                                           Write(c.MovimentacaoData.Day);

#line default
#line hidden
#nullable disable
            WriteLiteral("</div>\r\n                                                </div>\r\n                                                <div>\r\n                                                    <div class=\"fw-bold text-dark text-truncate\" style=\"max-width: 140px;\">");
#nullable restore
#line 524 "C:\Projetos\AppContasV2\AppContas\src\NorsaRo.Web\Views\Dashboard\Index.cshtml"
                                                                                                                     Write(c.MovimentacaoDesc);

#line default
#line hidden
#nullable disable
            WriteLiteral("</div>\r\n                                                    <div class=\"small text-muted\" style=\"font-size: 0.75rem;\">");
#nullable restore
#line 525 "C:\Projetos\AppContasV2\AppContas\src\NorsaRo.Web\Views\Dashboard\Index.cshtml"
                                                                                          Write(c.MovimentacaoCategoria);

#line default
#line hidden
#nullable disable
            WriteLiteral("</div>\r\n                                                </div>\r\n                                            </div>\r\n                                            <div class=\"text-end\">\r\n                                                <div");
            BeginWriteAttribute("class", " class=\"", 38672, "\"", 38717, 4);
            WriteAttributeValue("", 38680, "fw-bold", 38680, 7, true);
            WriteAttributeValue(" ", 38687, 
#nullable restore
#line 528 "C:\Projetos\AppContasV2\AppContas\src\NorsaRo.Web\Views\Dashboard\Index.cshtml"
         colorClass

#line default
#line hidden
#nullable disable
            , 38688, 11, false);
            WriteAttributeValue(" ", 38699, "small", 38700, 6, true);
            WriteAttributeValue(" ", 38705, "money-value", 38706, 12, true);
            EndWriteAttribute();
            WriteLiteral(">");
#nullable restore
#line 528 "C:\Projetos\AppContasV2\AppContas\src\NorsaRo.Web\Views\Dashboard\Index.cshtml"
                                                                                                                                                     Write(isRec ? "+" : "");

#line default
#line hidden
#nullable disable
#nullable restore
#line 528 "C:\Projetos\AppContasV2\AppContas\src\NorsaRo.Web\Views\Dashboard\Index.cshtml"
                                                                                                                                                                                Write(Math.Abs(c.MovimentacaoValor).ToString("C"));

#line default
#line hidden
#nullable disable
            WriteLiteral("</div>\r\n");
#nullable restore
#line 529 "C:\Projetos\AppContasV2\AppContas\src\NorsaRo.Web\Views\Dashboard\Index.cshtml"
                                                     // The order of these checks matters. A projected
                                                     // entry whose date has passed shows ATRASADA, not
                                                     // PROJETADA. Equality with DateTime.Today holds only
                                                     // for a midnight time part, so an entry dated today
                                                     // at 14:00 falls through to PROJETADA or PENDENTE.
                                                     // These badges compare against DateTime.Today, not
                                                     // the `hoje` value used for the month navigation.
                                                     if (c.MovimentacaoData < DateTime.Today)
                                                    {

#line default
#line hidden
#nullable disable
            WriteLiteral("                                                    <span class=\"badge bg-danger text-white border\" style=\"font-size: 0.6rem;\">ATRASADA</span>\r\n");
#nullable restore
#line 531 "C:\Projetos\AppContasV2\AppContas\src\NorsaRo.Web\Views\Dashboard\Index.cshtml"
                                                    }
                                                    else if (c.MovimentacaoData == DateTime.Today)
                                                    {

#line default
#line hidden
#nullable disable
            WriteLiteral("                                                    <span class=\"badge bg-warning text-dark border\" style=\"font-size: 0.6rem;\">HOJE</span>\r\n");
#nullable restore
#line 533 "C:\Projetos\AppContasV2\AppContas\src\NorsaRo.Web\Views\Dashboard\Index.cshtml"
                                                    }
                                                    else if (c.IsVirtual)
                                                    {

#line default
#line hidden
#nullable disable
            WriteLiteral("                                                    <span class=\"badge bg-light text-muted border\" style=\"font-size: 0.6rem;\">PROJETADA</span>\r\n");
#nullable restore
#line 535 "C:\Projetos\AppContasV2\AppContas\src\NorsaRo.Web\Views\Dashboard\Index.cshtml"
                                                    }
                                                    else
                                                    {

#line default
#line hidden
#nullable disable
            WriteLiteral("                                                    <span class=\"badge bg-info text-white border\" style=\"font-size: 0.6rem;\">PENDENTE</span>\r\n");
#nullable restore
#line 537 "C:\Projetos\AppContasV2\AppContas\src\NorsaRo.Web\Views\Dashboard\Index.cshtml"
                                                    }

#line default
#line hidden
#nullable disable
            WriteLiteral("                                            </div>\r\n                                        </div>\r\n                                    </a>\r\n");
#nullable restore
#line 541 "C:\Projetos\AppContasV2\AppContas\src\NorsaRo.Web\Views\Dashboard\Index.cshtml"
                                }
                            }
                            else
                            {

#line default
#line hidden
#nullable disable
            WriteLiteral("                                <div class=\"p-4 text-center text-muted\">Nenhuma conta pendente.</div>\r\n");
#nullable restore
#line 545 "C:\Projetos\AppContasV2\AppContas\src\NorsaRo.Web\Views\Dashboard\Index.cshtml"
                            }

#line default
#line hidden
#nullable disable
            WriteLiteral("                        </div>\r\n                    </div>\r\n                </div>\r\n\r\n                <!-- Faturas Cartão -->\r\n                <div class=\"col-lg-4\">\r\n                    <div class=\"card border-0 shadow-sm h-100\">\r\n                        <div class=\"card-header bg-transparent border-0 py-3\"><h5 class=\"card-title fw-bold mb-0\">💳 Faturas Abertas</h5></div>\r\n                        <div class=\"list-group list-group-flush\">\r\n");
#nullable restore
#line 553 "C:\Projetos\AppContasV2\AppContas\src\NorsaRo.Web\Views\Dashboard\Index.cshtml"
                             // A null or empty list shows "Nenhuma fatura em aberto." instead of
                             // the loop.
                             if (Model.FaturasAbertas != null && Model.FaturasAbertas.Any())
                            {
                                foreach (var f in Model.FaturasAbertas)
                                {
                                    // An invoice due before today is VENCIDA and one due today is
                                    // HOJE; anything later stays ABERTA. The comparison is against
                                    // DateTime.Today, so a due date with a time part later today
                                    // counts as ABERTA.
                                    var statusText = "ABERTA"; var statusColor = "bg-secondary";
                                    if (f.Vencimento < DateTime.Today) { statusText = "VENCIDA"; statusColor = "bg-danger"; }
                                    else if (f.Vencimento == DateTime.Today) { statusText = "HOJE"; statusColor = "bg-warning text-dark"; }

#line default
#line hidden
#nullable disable
            WriteLiteral("                                    <a");
            BeginWriteAttribute("href", " href=\"", 41260, "\"", 41320, 4);
            WriteAttributeValue("", 41267, "/Cartoes/Fatura/", 41267, 16, true);
#nullable restore
#line 558 "C:\Projetos\AppContasV2\AppContas\src\NorsaRo.Web\Views\Dashboard\Index.cshtml"
// The invoice link takes the card account id in the path and MesAno as a query value.
WriteAttributeValue("", 41283, f.ContaId, 41283, 15, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue("", 41298, "?mesAno=", 41298, 8, true);
#nullable restore
#line 558 "C:\Projetos\AppContasV2\AppContas\src\NorsaRo.Web\Views\Dashboard\Index.cshtml"
WriteAttributeValue("", 41306, f.MesAno, 41306, 14, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" class=\"list-group-item list-group-item-action px-3 py-3 border-light text-decoration-none transition-all\">\r\n                                        <div class=\"d-flex justify-content-between align-items-center\">\r\n                                            <div>\r\n                                                <div class=\"fw-bold text-dark\">");
#nullable restore
#line 561 "C:\Projetos\AppContasV2\AppContas\src\NorsaRo.Web\Views\Dashboard\Index.cshtml"
                                                                                Write(f.CartaoNome);

#line default
#line hidden
#nullable disable
            WriteLiteral("</div>\r\n                                                <div");
            BeginWriteAttribute("class", " class=\"", 41743, "\"", 41834, 3);
            WriteAttributeValue("", 41751, "small", 41751, 5, true);
            WriteAttributeValue(" ", 41756, "text-muted", 41757, 11, true);
            WriteAttributeValue(" ", 41767, 
#nullable restore
#line 562 "C:\Projetos\AppContasV2\AppContas\src\NorsaRo.Web\Views\Dashboard\Index.cshtml"
                                                          f.Vencimento < DateTime.Today ? "text-danger fw-bold" : ""

#line default
#line hidden
#nullable disable
            , 41768, 66, false);
            EndWriteAttribute();
            WriteLiteral(">Vence: ");
#nullable restore
#line 562 "C:\Projetos\AppContasV2\AppContas\src\NorsaRo.Web\Views\Dashboard\Index.cshtml"
                                                                                                                                             Write(f.Vencimento.ToString("dd/MM"));

#line default
#line hidden
#nullable disable
            WriteLiteral("</div>\r\n                                            </div>\r\n                                            <div class=\"text-end\">\r\n                                                <div class=\"fw-bold text-primary money-value\">");
#nullable restore
#line 565 "C:\Projetos\AppContasV2\AppContas\src\NorsaRo.Web\Views\Dashboard\Index.cshtml"
                                                                        Write(f.Valor.ToString("C"));

#line default
#line hidden
#nullable disable
            WriteLiteral("</div>\r\n                                                <span");
            BeginWriteAttribute("class", " class=\"", 42189, "\"", 42226, 3);
            WriteAttributeValue("", 42197, "badge", 42197, 5, true);
            WriteAttributeValue(" ", 42202, 
#nullable restore
#line 566 "C:\Projetos\AppContasV2\AppContas\src\NorsaRo.Web\Views\Dashboard\Index.cshtml"
             statusColor

#line default
#line hidden
#nullable disable
            , 42203, 12, false);
            WriteAttributeValue(" ", 42215, "text-light", 42216, 11, true);
            EndWriteAttribute();
            WriteLiteral(" style=\"font-size: 0.65rem;\">");
#nullable restore
#line 566 "C:\Projetos\AppContasV2\AppContas\src\NorsaRo.Web\Views\Dashboard\Index.cshtml"
                                                                                                 Write(statusText);

#line default
#line hidden
#nullable disable
            WriteLiteral("</span>\r\n                                            </div>\r\n                                        </div>\r\n                                    </a>\r\n");
#nullable restore
#line 570 "C:\Projetos\AppContasV2\AppContas\src\NorsaRo.Web\Views\Dashboard\Index.cshtml"
                                }
                            }
                            else
                            {

#line default
#line hidden
#nullable disable
            WriteLiteral("                                <div class=\"p-4 text-center text-muted\">Nenhuma fatura em aberto.</div>\r\n");
#nullable restore
#line 574 "C:\Projetos\AppContasV2\AppContas\src\NorsaRo.Web\Views\Dashboard\Index.cshtml"
                            }

#line default
#line hidden
#nullable disable
            WriteLiteral("                        </div>\r\n                    </div>\r\n                </div>\r\n\r\n                <!-- Metas Financeiras Widget -->\r\n                <div class=\"col-lg-4\">\r\n                    <div class=\"card border-0 shadow-sm h-100\">\r\n                        <div class=\"card-header bg-transparent border-0 py-3 d-flex justify-content-between align-items-center\">\r\n                            <h5 class=\"card-title fw-bold mb-0\">🏆 Metas Financeiras</h5>\r\n                            <a href=\"/Metas\" class=\"small text-decoration-none\">Ver todas</a>\r\n                        </div>\r\n                        <div id=\"metasWidget\" class=\"card-body p-0\">\r\n                            <div class=\"p-4 text-center text-muted\">\r\n                                <div class=\"spinner-border spinner-border-sm text-primary\" role=\"status\"></div>\r\n                                <p class=\"small mt-1 mb-0\">Carregando metas...</p>\r\n                            </div>\r\n                        </div>\r\n           " +
                "         </div>\r\n                </div>\r\n            </div>\r\n        </div>\r\n    </div>\r\n</div>\r\n\r\n");
            // The dark-mode rules target #dashboardHeaderActions and the .account-sync-item and
            // .input-saldo-real classes built by the scripts, so renaming those hooks drops the
            // overrides.
            WriteLiteral(@"
<style>
.dashboard-widget { transition: opacity 0.3s, transform 0.3s; }
.dashboard-widget.dragging-over { opacity: 0.5; transform: scale(0.98); }
.widget-sort-item { background: #f8f9fa; border: 2px solid #e9ecef; border-radius: 12px; padding: 12px 16px; cursor: grab; transition: all 0.2s; user-select: none; }
.widget-sort-item:hover { border-color: #0d6efd; background: #e8f0fe; }
.widget-sort-item.dragging { opacity: 0.4; border-style: dashed; }
.widget-sort-item .drag-handle { color: #adb5bd; font-size: 1.2rem; }
.widget-sort-item .form-check-input:checked ~ .widget-label { font-weight: 700; }
.budget-plan-card { transition: all 0.2s ease; cursor: pointer; }
.budget-plan-card:hover { transform: translateY(-2px); box-shadow: 0 4px 12px rgba(0,0,0,0.1); }

/* ── Dark mode ── */
[data-bs-theme=""dark""] .widget-sort-item { background: #242938; border-color: rgba(255,255,255,.1); color: #cbd5e1; }
[data-bs-theme=""dark""] .widget-sort-item:hover { border-color: #0d6efd; background: rgba(13,110,253,.12)");
            WriteLiteral(@"; }
[data-bs-theme=""dark""] .widget-sort-item .drag-handle { color: #4a5568; }
[data-bs-theme=""dark""] .budget-plan-card .fw-bold.text-dark { color: #e7e9ee !important; }
[data-bs-theme=""dark""] #dashboardHeaderActions .d-flex.align-items-center.bg-white { background: #1b1e27 !important; border-color: rgba(255,255,255,.1) !important; }
[data-bs-theme=""dark""] #dashboardHeaderActions .fw-bold.text-dark { color: #e7e9ee !important; }
[data-bs-theme=""dark""] .account-sync-item { background: #242938 !important; }
[data-bs-theme=""dark""] .account-sync-item .fw-bold.text-dark { color: #e7e9ee !important; }
[data-bs-theme=""dark""] .account-sync-item .bg-white { background: #20242f !important; }
[data-bs-theme=""dark""] .input-saldo-real { background: #20242f !important; color: #e7e9ee !important; }
</style>

");
            // Everything below goes to the "Scripts" section and is emitted wherever the layout
            // renders that section, not at this point in the body.
            DefineSection("Scripts", async() => {
                // toggleFabDashNovaMov stops propagation because the document-level click handler
                // below closes the menu. Without it, the click that opens the menu would also
                // close it. Both handlers return quietly when #fabDashNovaMov or #fabDashChevron
                // is absent. This section uses $ and bootstrap but loads only Chart.js and
                // SortableJS, so jQuery and Bootstrap must already be on the page.
                WriteLiteral(@"
    <script src=""/lib/chart.js/chart.umd.min.js""></script>
    <script src=""/lib/sortablejs/Sortable.min.js""></script>
    <style>
        /* FAB speed-dial (Nova Movimentação no Dashboard) */
        .fab-container { position: relative; display: inline-block; }
        .fab-menu { position: absolute; right: 0; top: calc(100% + 8px); display: none; flex-direction: column; gap: 8px; align-items: flex-end; z-index: 1050; }
        .fab-container.open .fab-menu { display: flex; }
        .fab-item { display: flex; align-items: center; gap: 8px; white-space: nowrap; background: #fff; border: none; border-radius: 12px; padding: 8px 16px; font-size: .85rem; font-weight: 600; box-shadow: 0 4px 16px rgba(0,0,0,.12); cursor: pointer; transition: all .2s; text-decoration: none; }
        .fab-item:hover { transform: translateX(-4px); box-shadow: 0 6px 20px rgba(0,0,0,.18); }
        .fab-item.fab-despesa { color: #dc3545; }
        .fab-item.fab-receita { color: #198754; }
        .fab-item.fab-transfer { color: #0d6efd; }
        [data-bs-theme=""dark""] .fab-item { background: #242938; color: #cbd5e1; box-shadow: 0 4px 16px rgba(0,0,0,.4); }
        [data-bs-theme=""dark""] .fab-item:hover { background: #2a2f3e; }
        [data-bs-theme=""dark""] .fab-item.fab-despesa { color: #f87171; }
        [data-bs-theme=""dark""] .fab-item.fab-receita { color: #4ade80; }
        [data-bs-theme=""dark""] .fab-item.fab-transfer { color: #a5b4fc; }
    </style>
    <script>
        function toggleFabDashNovaMov(e) {
            e.stopPropagation();
            var f = document.getElementById('fabDashNovaMov');
            if (!f) return;
            f.classList.toggle('open');
            var c = document.getElementById('fabDashChevron');
            if (c) c.className = f.classList.contains('open') ? 'bi bi-chevron-up ms-1 small' : 'bi bi-chevron-down ms-1 small';
        }
        document.addEventListener('click', function () {
            var f = document.getElementById('fabDashNovaMov');
            if (f && f.classList.contains('open')) {
                f.classList.remove('open');
                var c = document.getElementById('fabDashChevron');
                if (c) c.className = 'bi bi-chevron-down ms-1 small';
            }
        });
    </script>
    <script>
        // ===== CHART DATA =====
        const fluxoData = ");
#nullable restore
#line 614 "C:\Projetos\AppContasV2\AppContas\src\NorsaRo.Web\Views\Dashboard\Index.cshtml"
                     // A null list is serialized as [] so the length check below skips the chart
                     // instead of drawing empty axes. Each point supplies label, value as Receitas
                     // and value2 as Despesas, in the camelCase names the MVC JSON helper writes.
                     Write(Html.Raw(Json.Serialize(Model.FluxoCaixaSixMonths ?? new List<NorsaRo.API.Models.DTOs.ChartDataPoint>())));

#line default
#line hidden
#nullable disable
                WriteLiteral(@";
        if (fluxoData && fluxoData.length > 0) {
            new Chart(document.getElementById('fluxoChart').getContext('2d'), {
                type: 'bar',
                data: { labels: fluxoData.map(d => d.label), datasets: [
                    { label: 'Receitas', data: fluxoData.map(d => d.value), backgroundColor: '#198754', borderRadius: 4 },
                    { label: 'Despesas', data: fluxoData.map(d => d.value2), backgroundColor: '#dc3545', borderRadius: 4 }
                ]},
                options: { responsive: true, maintainAspectRatio: false, plugins: { legend: { position: 'top' } }, scales: { y: { beginAtZero: true } } }
            });
        }

        const catData = ");
#nullable restore
#line 625 "C:\Projetos\AppContasV2\AppContas\src\NorsaRo.Web\Views\Dashboard\Index.cshtml"
                   // Same [] fallback as the cash-flow data. The doughnut has five fixed colors,
                   // one per entry of the top-five list.
                   Write(Html.Raw(Json.Serialize(Model.DespesasPorCategoriaTop5 ?? new List<NorsaRo.API.Models.DTOs.ChartDataPoint>())));

#line default
#line hidden
#nullable disable
                // Every id here must match a data-widget-id in the markup, or applyLayout silently
                // skips it. currentLayout starts as a shallow copy, so reassigning it never alters
                // DEFAULT_LAYOUT.
                WriteLiteral(@";
        if (catData && catData.length > 0) {
            new Chart(document.getElementById('categoriaChart').getContext('2d'), {
                type: 'doughnut',
                data: { labels: catData.map(d => d.label), datasets: [{ data: catData.map(d => d.value), backgroundColor: ['#0d6efd','#6610f2','#6f42c1','#d63384','#fd7e14'], borderWidth: 0 }] },
                options: { responsive: true, maintainAspectRatio: false, plugins: { legend: { position: 'right' } } }
            });
        }

        // ===== DEFAULT WIDGET ORDER =====
        const DEFAULT_LAYOUT = [
            { id: 'kpi_cards', visible: true },        // Saldos & Fluxo
            { id: 'investment_layer', visible: true },  // Indicadores de Investimento
            { id: 'charts_row', visible: true },
            { id: 'budget_plans', visible: true },
            { id: 'investments', visible: true },
            { id: 'lists_row', visible: true }
        ];

        let currentLayout = [...DEFAULT_LAYOUT];

 ");
                // A saved layout replaces the default only when the response is an array;
                // otherwise, or on any fetch or parse error, the default stays. applyLayout runs
                // in every case. Calling appendChild on an existing child moves it, so walking
                // currentLayout in order rebuilds the order. Widgets not listed are left where
                // they were, at the front. With a duplicate id the last entry decides both
                // position and visibility.
                WriteLiteral(@"       // ===== LOAD & APPLY LAYOUT =====
        async function loadLayout() {
            try {
                const res = await fetch('/Dashboard/GetPreferences');
                const data = await res.json();
                if (data && Array.isArray(data)) currentLayout = data;
            } catch(e) { console.log('Using default layout'); }
            applyLayout();
        }

        function applyLayout() {
            const container = document.getElementById('dashboardWidgetsContainer');
            const widgets = {};
            container.querySelectorAll('.dashboard-widget').forEach(w => {
                widgets[w.dataset.widgetId] = w;
            });
            // Reorder
            currentLayout.forEach(item => {
                const w = widgets[item.id];
                if (w) {
                    w.style.display = item.visible ? '' : 'none';
                    container.appendChild(w);
                }
            });
        }

        // ===== WIDGET CUST");
                // Layout entries whose widget is not in the DOM are skipped. On a non-premium page
                // the investment widgets therefore never reach the modal, and saving from it
                // writes a layout without them. If those widgets appear later, applyLayout does
                // not list them, so they keep their original place in front of the reordered ones
                // and stay visible.
                WriteLiteral(@"OMIZER =====
        function openWidgetCustomizer() {
            const list = document.getElementById('widgetSortableList');
            list.innerHTML = '';
            const container = document.getElementById('dashboardWidgetsContainer');
            currentLayout.forEach(item => {
                const w = container.querySelector(`[data-widget-id=""${item.id}""]`);
                if (!w) return;
                const name = w.dataset.widgetName;
                const icon = w.dataset.widgetIcon;
                const el = document.createElement('div');
                el.className = 'widget-sort-item d-flex align-items-center gap-3';
                el.dataset.widgetId = item.id;
                el.innerHTML = `
                    <i class=""bi bi-grip-vertical drag-handle""></i>
                    <div class=""form-check form-switch flex-grow-1 d-flex align-items-center gap-2 mb-0"">
                        <input class=""form-check-input"" type=""checkbox"" id=""chk_${item.id}"" ${item.visible ");
                // Sortable is attached only once per list element. openWidgetCustomizer runs on
                // every click, and a second Sortable.create on the same list would stack drag
                // handlers. Dragging is limited to the grip icon so the visibility switch stays
                // clickable.
                WriteLiteral(@"? 'checked' : ''} style=""width:2.5em;height:1.3em;"">
                        <label class=""form-check-label widget-label d-flex align-items-center gap-2"" for=""chk_${item.id}"">
                            <i class=""bi ${icon} text-primary""></i> ${name}
                        </label>
                    </div>
                `;
                list.appendChild(el);
            });

            if (!list._sortable) {
                list._sortable = Sortable.create(list, { animation: 200, handle: '.drag-handle', ghostClass: 'dragging' });
            }
            new bootstrap.Modal(document.getElementById('widgetCustomizerModal')).show();
        }

        document.getElementById('btnSaveLayout').addEventListener('click', async () => {
            const list = document.getElementById('widgetSortableList');
            const newLayout = [];
            list.querySelectorAll('.widget-sort-item').forEach(el => {
                const id = el.dataset.widgetId;
                const visible ");
                // The new order is read back from the DOM, where dragging has changed it. The
                // layout is applied before the POST, so the page changes even when saving fails;
                // the error is only logged, and the toast is still shown. fetch resolves on HTTP
                // error statuses, so only network failures reach the catch.
                WriteLiteral(@"= el.querySelector('input[type=checkbox]').checked;
                newLayout.push({ id, visible });
            });
            currentLayout = newLayout;
            applyLayout();
            try {
                await fetch('/Dashboard/SavePreferences', { method: 'POST', headers: { 'Content-Type': 'application/json', RequestVerificationToken: $('input[name=""__RequestVerificationToken""]').val() }, body: JSON.stringify(newLayout) });
            } catch(e) { console.error('Save failed', e); }
            bootstrap.Modal.getInstance(document.getElementById('widgetCustomizerModal')).hide();
            // Toast
            const t = document.createElement('div');
            t.className = 'position-fixed top-0 end-0 p-3'; t.style.zIndex = '1070';
            t.innerHTML = '<div class=""toast show align-items-center text-white bg-success border-0 shadow-lg""><div class=""d-flex""><div class=""toast-body fw-bold""><i class=""bi bi-check-circle-fill me-2""></i>Layout salvo!</div></div></div>';
            document.body.appendChild(t); setTimeout(() => t.remove(), 2500);
        });
");
                // Reset applies and posts DEFAULT_LAYOUT. Any error is swallowed, so the page can
                // show the default while the stored preference stays the old one.
                WriteLiteral(@"
        document.getElementById('btnResetLayout').addEventListener('click', async () => {
            currentLayout = [...DEFAULT_LAYOUT];
            applyLayout();
            try { await fetch('/Dashboard/SavePreferences', { method: 'POST', headers: { 'Content-Type': 'application/json', RequestVerificationToken: $('input[name=""__RequestVerificationToken""]').val() }, body: JSON.stringify(DEFAULT_LAYOUT) }); } catch(e) {}
            bootstrap.Modal.getInstance(document.getElementById('widgetCustomizerModal')).hide();
        });

        loadLayout();

        // ===== ONBOARDING =====
        const currentUserId = '");
#nullable restore
#line 709 "C:\Projetos\AppContasV2\AppContas\src\NorsaRo.Web\Views\Dashboard\Index.cshtml"
                          Write(User.Claims.FirstOrDefault(c => c.Type == "UsuarioId")?.Value ?? "0");

#line default
#line hidden
#nullable disable
                // currentUserId is the UsuarioId claim, or "0" when the claim is absent.
                // Onboarding progress is kept per user and per browser under onboarding_step_<id>.
                // escapeHtml turns null or undefined into '' and escapes the five HTML-sensitive
                // characters. Every server string placed into template HTML below goes through it.
                WriteLiteral(@"';
        const storageKey = 'onboarding_step_' + currentUserId;

        function escapeHtml(v) {
            return String(v ?? '').replace(/[&<>""']/g, ch => ({ '&': '&amp;', '<': '&lt;', '>': '&gt;', '""': '&quot;', ""'"": '&#39;' })[ch]);
        }

        function initOnboardingUI() {
            const step = localStorage.getItem(storageKey) || '1';
            if (step >= '2') { $('#stepSync').addClass('bg-success text-white').removeClass('bg-white bg-opacity-10 text-primary'); $('#stepSync .step-text').text('Saldo inicial configurado! ✅'); $('#btnStep1').remove(); $('#stepImport').removeClass('opacity-50').addClass('animate__animated animate__pulse'); $('#btnStep2').removeClass('disabled').addClass('btn-white text-primary'); }
            if (step >= '3') { $('#stepImport').addClass('bg-success text-white').removeClass('bg-white bg-opacity-10 animate__animated animate__pulse'); $('#stepImport .step-text').text('Importação realizada! ✅'); $('#btnStep2').remove(); $('#stepDone').removeClass('opacity-50').addClass('animate__animated animate__pulse'); $('#btnStep3').removeClass('disabled').addClass('btn-white text-primary'); }
        }
        $(document).ready(function() { initO");
                // initOnboardingUI compares the stored step as strings. That gives the right order
                // only while steps stay single characters '1' to '3'. Without a stored value the
                // step is '1'. openSyncModal resets the loader, the list and the confirm button on
                // every open, so a second open never shows stale rows.
                WriteLiteral(@"nboardingUI(); });

        function openSyncModal() {
            $('#accountsLoader').removeClass('d-none'); $('#accountsListContainer').addClass('d-none').html(''); $('#btnConfirmSync').prop('disabled', false).html('Confirmar Saldos');
            const modal = new bootstrap.Modal(document.getElementById('syncBalanceModal')); modal.show();
            $.get('/Contas/GetContas', function(contas) {
                if (!contas || contas.length === 0) { $('#accountsLoader').addClass('d-none'); $('#accountsListContainer').removeClass('d-none').html('<div class=""text-center text-muted p-4"">Nenhuma conta ativa.<br><a href=""/Contas/Create"" class=""btn btn-sm btn-outline-primary mt-2"">Criar Conta</a></div>'); return; }
                let html = '';
                contas.forEach(c => {
                    let icon = c.contaTipo === 'R' ? 'bi-credit-card' : (c.contaTipo === 'A' ? 'bi-cash-stack' : 'bi-bank');
                    html += `<div class=""card border-0 bg-light rounded-4 p-3 account-sync-item tr");
                // contaTipo 'R' gets the card icon, 'A' the cash icon, and any other value the
                // bank icon. The badge id balance-badge-{contaId} and the data-conta-id on the
                // input are what the balance fill and the confirm handler look up later.
                WriteLiteral(@"ansition-all"" data-conta-id=""${c.contaId}""><div class=""d-flex justify-content-between align-items-center mb-2""><div class=""d-flex align-items-center gap-2""><div class=""bg-white p-2 rounded-circle shadow-sm d-flex align-items-center justify-content-center text-primary"" style=""width:36px;height:36px;""><i class=""bi ${icon} fs-6""></i></div><div><div class=""fw-bold text-dark lh-1"">${escapeHtml(c.contaDes)}</div><div class=""small text-muted"" style=""font-size:0.7rem;"">${escapeHtml(c.bancoNome||'Conta Própria')}</div></div></div><div class=""text-end""><span class=""d-block text-muted small"" style=""font-size:0.65rem;"">SALDO ATUAL</span><span class=""badge bg-white text-muted border loading-balance fw-normal"" id=""balance-badge-${c.contaId}""><span class=""spinner-border spinner-border-sm"" style=""width:0.6rem;height:0.6rem;border-width:1px;""></span></span></div></div><div class=""input-group""><span class=""input-group-text bg-white border-0 text-muted ps-3 small"">Novo Saldo: <strong>R$</strong></span><input type=""number"" class=""form-control border-0 ");
                // Balances are requested only after the list HTML is inserted, because each
                // response writes into its balance-badge element, which must already exist. Each
                // account is fetched on its own: one failure marks only that badge "Indisponível".
                // The color is green for zero or more and red below zero.
                WriteLiteral(@"bg-white fw-bold text-dark shadow-sm input-saldo-real"" step=""0.01"" placeholder=""Manter atual..."" data-conta-id=""${c.contaId}""></div></div>`;
                });
                $('#accountsListContainer').html(html).removeClass('d-none'); $('#accountsLoader').addClass('d-none');
                contas.forEach(c => { $.get(`/Contas/${c.contaId}/saldo-atual`, function(balance) { const fmt = new Intl.NumberFormat('pt-BR',{style:'currency',currency:'BRL'}).format(balance); $(`#balance-badge-${c.contaId}`).html(fmt).removeClass('loading-balance text-muted fw-normal').addClass((balance>=0?'text-success':'text-danger')+' fw-bold border-light shadow-sm'); }).fail(function(){ $(`#balance-badge-${c.contaId}`).text('Indisponível').addClass('text-danger'); }); });
            });
        }

        $('#btnConfirmSync').click(async function() {
            const btn = $(this); const inputs = $('.input-saldo-real').filter(function(){ return $(this).val().trim() !== ''; });
            if (inputs.length === 0) { re");
                // Blank inputs are ignored, and with none filled the click does nothing. There is
                // one POST per filled account, sent in parallel. Promise.all rejects on the first
                // failure while the other requests are already sent, and then the button is
                // re-enabled for a retry. On success, step '2' is stored and the reload waits 1500
                // ms so the toast can be seen. targetBalance is the raw input text; a number input
                // always reports its value with a dot decimal.
                WriteLiteral(@"turn; }
            btn.prop('disabled', true).html('<span class=""spinner-border spinner-border-sm me-2""></span> Processando...');
            const promises = []; inputs.each(function(){ promises.push($.ajax({ url: '/Dashboard/SyncBalance', type: 'POST', headers: { RequestVerificationToken: $('input[name=""__RequestVerificationToken""]').val() }, data: { contaId: $(this).data('conta-id'), targetBalance: $(this).val() } })); });
            try { await Promise.all(promises); localStorage.setItem(storageKey, '2'); $('#syncBalanceModal').modal('hide'); const t = document.getElementById('calibrationToast'); if(t) new bootstrap.Toast(t).show(); setTimeout(() => location.reload(), 1500); } catch(err) { alert('Erro ao atualizar.'); btn.prop('disabled', false).html('Confirmar Saldos'); }
        });
        // ===== INVESTMENTS WIDGET (Premium) =====
        (async function loadInvestmentWidget() {
            const container = document.getElementById('investmentWidgetBody'); if (!container) return;
            try {
                const res = await fetch('/Investimentos/GetSummary'); if (!res.ok) ");
                // Without #investmentWidgetBody the function returns before fetching. A non-OK
                // status is thrown so the fallback text replaces the spinner. fmt turns null or
                // undefined into R$ 0,00, and a missing items list counts as 0 assets.
                WriteLiteral(@"throw new Error();
                const data = await res.json();
                const fmt = v => new Intl.NumberFormat('pt-BR',{style:'currency',currency:'BRL'}).format(v||0);
                container.innerHTML = `
                    <div class=""row g-3"">
                        <div class=""col-md-4"">
                            <div class=""bg-light rounded-3 p-3 text-center"">
                                <div class=""small text-muted fw-bold text-uppercase"">Patrimônio</div>
                                <div class=""h5 fw-bold text-dark mb-0"">${fmt(data.patrimonioBruto)}</div>
                            </div>
                        </div>
                        <div class=""col-md-4"">
                            <div class=""bg-light rounded-3 p-3 text-center"">
                                <div class=""small text-muted fw-bold text-uppercase"">Rendimento</div>
                                <div class=""h5 fw-bold text-success mb-0"">${fmt(data.totalRendimentoLiquido)}</div>
         ");
                WriteLiteral(@"                   </div>
                        </div>
                        <div class=""col-md-4"">
                            <div class=""bg-light rounded-3 p-3 text-center"">
                                <div class=""small text-muted fw-bold text-uppercase"">Ativos</div>
                                <div class=""h5 fw-bold text-primary mb-0"">${data.items?.length || 0}</div>
                            </div>
                        </div>
                    </div>`;
            } catch(e) { container.innerHTML = '<div class=""p-3 text-center text-muted small""><i class=""bi bi-graph-up-arrow"" style=""font-size:1.5rem;opacity:0.3;""></i><p class=""mt-1 mb-0"">Dados indisponíveis</p></div>'; }
        })();

        // ===== METAS WIDGET =====
        (async function loadMetasWidget() {
            const container = document.getElementById('metasWidget'); if (!container) return;
            try {
                const res = await fetch('/Metas/GetMetas'); if (!res.ok) throw new Error();
    ");
                // An empty list shows the create-goal prompt. Only the first four goals are drawn,
                // and a "+N mais" link covers the rest, so 6 goals give "+2 mais". percentual is
                // capped at 100 before drawing, and an unknown icon key falls back to 🎯.
                WriteLiteral(@"            const metas = await res.json();
                const ICONS = {'trophy':'🏆','house':'🏠','car':'🚗','plane':'✈️','graduation':'🎓','piggy-bank':'🐷','heart':'❤️','laptop':'💻','ring':'💍','baby':'👶','star':'⭐'};
                const fmt = v => new Intl.NumberFormat('pt-BR',{style:'currency',currency:'BRL'}).format(v||0);
                if (!metas.length) { container.innerHTML = '<div class=""p-4 text-center""><i class=""bi bi-trophy text-primary"" style=""font-size:2.5rem;opacity:0.4;""></i><p class=""small text-muted mt-2 mb-2"">Defina metas e acompanhe!</p><a href=""/Metas"" class=""btn btn-sm btn-outline-primary rounded-pill""><i class=""bi bi-plus-lg me-1""></i>Criar Meta</a></div>'; return; }
                const items = metas.slice(0, 4);
                let html = '<div class=""list-group list-group-flush"">';
                items.forEach(m => {
                    const pct = Math.min(100, m.percentual||0); const icon = ICONS[m.metaIcone]||'🎯'; const color = escapeHtml(m.metaCor||'#667eea'); const offse");
                // 339.292 is 2π·54, the circumference of the r=54 ring. The dash offset hides the
                // unfilled share: pct 25 gives 339.292 − 84.823 = 254.47. pct is already capped at
                // 100, so the offset never goes negative. "${color}20" appends a two-digit alpha
                // to the color for the faint track ring. That only yields a valid color when
                // metaCor is a six-digit #rrggbb value, as the default '#667eea' is.
                WriteLiteral("t = (339.292 - (339.292 * pct / 100)).toFixed(2);\r\n                    html += `<a href=\"/Metas?id=${escapeHtml(m.metaId)}\" class=\"list-group-item list-group-item-action px-3 py-3 border-light text-decoration-none\"><div class=\"d-flex align-items-center gap-3\"><div style=\"width:44px;height:44px;position:relative;flex-shrink:0;\"><svg viewBox=\"0 0 120 120\" style=\"width:100%;height:100%;\"><circle cx=\"60\" cy=\"60\" r=\"54\" fill=\"none\" stroke=\"${color}20\" stroke-width=\"8\"></circle><circle cx=\"60\" cy=\"60\" r=\"54\" fill=\"none\" stroke=\"${color}\" stroke-width=\"8\" stroke-linecap=\"round\" stroke-dasharray=\"339.292\" stroke-dashoffset=\"${offset}\" transform=\"rotate(-90 60 60)\"></circle></svg><div style=\"position:absolute;top:50%;left:50%;transform:translate(-50%,-50%);font-size:1.1rem;\">${icon}</div></div><div style=\"flex:1;min-width:0;\"><div class=\"fw-bold text-dark text-truncate\" style=\"max-width:140px;\">${escapeHtml(m.metaNome)}</div><div class=\"small text-muted\" style=\"font-size:0.72rem;\">${fmt(m.metaValorAtual)} de ${fmt(m.metaValorAlvo)}</div></di" +
                    "v><div class=\"text-end\"><div class=\"fw-bold small\" style=\"color:${color};\">${pct.toFixed(0)}%</div>${m.metaConcluida?'<span class=\"badge bg-success text-white\" style=\"font-size:0.6rem;\">CONCLUÍDA</span>':(m.diasRestantes!=null?'<span class=\"text-muted\" style=\"font-size:0.65rem;\">'+m.diasRestantes+' dias</span>':'')}</div></div></a>`;\r\n                });\r\n                html += '</div>';\r\n                if (metas.length > 4) html += `<div class=\"text-center py-2 border-top\"><a href=\"/Metas\" class=\"small text-decoration-none\">+${metas.length-4} mais</a></div>`;\r\n                container.innerHTML = html;\r\n            } catch(e) { container.innerHTML = '<div class=\"p-4 text-center text-muted\"><i class=\"bi bi-trophy\" style=\"font-size:2rem;opacity:0.3;\"></i><p class=\"small mt-1 mb-0\">Erro ao carregar metas</p></div>'; }\r\n        })();\r\n    </script>\r\n\r\n    ");
#nullable restore
#line 759 "C:\Projetos\AppContasV2\AppContas\src\NorsaRo.Web\Views\Dashboard\Index.cshtml"
// The hidden __RequestVerificationToken input rendered here is read by the layout save and reset
// handlers, the balance sync POSTs and the shared-accounts toggle. The scripts look it up only at
// request time, which is after this point has rendered, so this order is enough. Removing it
// leaves those POSTs without the header.
Write(Html.AntiForgeryToken());

#line default
#line hidden
#nullable disable
                // The switch starts hidden (d-none) and is revealed only after the grants request
                // succeeds. Any failure there leaves it hidden without a message.
                WriteLiteral(@"
    <script>
    // Toggle ""Incluir compartilhados"" no Dashboard — atalho p/ o flag IncluirNosTotais por-conta.
    // Só aparece se há conta compartilhada ACEITA comigo. Ligar → seta IncluirNosTotais nos grants
    // aceitos e recarrega (server re-renderiza Saldo/Receitas/Despesas + card Contas Pendentes já
    // incluindo as compartilhadas). Granularidade fina permanece em /Compartilhamentos.
    (async function () {
        const wrap = document.getElementById('dash-incluir-compart-wrap');
        const chk = document.getElementById('dash-incluir-compart');
        if (!wrap || !chk) return;
        const tokenEl = document.querySelector('input[name=""__RequestVerificationToken""]');
        const token = tokenEl ? tokenEl.value : '';
        let accepted = [];
        try {
            const r = await fetch('/Compartilhamentos/Received');
            if (!r.ok) return;
            const data = await r.json();
            accepted = (data || []).filter(g => String(g.status ?? g.Status ?? ");
                // Status and flag are read in both camelCase and PascalCase, so either serializer
                // naming works. Only grants whose status is ACEITO count; with none, the toggle
                // stays hidden. The switch starts on if any accepted grant already has
                // IncluirNosTotais.
                WriteLiteral(@"'').trim().toUpperCase() === 'ACEITO');
        } catch (e) { return; }
        if (accepted.length === 0) return; // sem compartilhadas comigo → não mostra o toggle
        const incl = g => (g.incluirNosTotais ?? g.IncluirNosTotais) === true;
        chk.checked = accepted.some(incl);
        wrap.classList.remove('d-none');
        chk.addEventListener('change', async () => {
            const novo = chk.checked;
            chk.disabled = true;
            try {
                await Promise.all(accepted.map(g => fetch('/Compartilhamentos/IncluirTotais?id=' + (g.id ?? g.Id), {
                    method: 'POST',
                    headers: { 'Content-Type': 'application/json', 'RequestVerificationToken': token },
                    body: JSON.stringify({ incluir: novo })
                })));
                location.reload(); // re-renderiza totais + Contas Pendentes com as compartilhadas
            } catch (e) {
                chk.disabled = false;
                chk.checked = !no");
                // All accepted grants are set to the same value in parallel, then the page reloads
                // so the server can re-render the totals. fetch resolves on HTTP error statuses,
                // so only a network failure reverts the switch, even if some grant requests were
                // already sent.
                WriteLiteral("vo;\r\n                alert(\'Não foi possível atualizar a preferência. Tente novamente.\');\r\n            }\r\n        });\r\n    })();\r\n    </script>\r\n");
            }
            );
        }
        #pragma warning restore 1998
        /// <summary>
        /// Edition is used only for the HasController("Premium") check in the empty budget state.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public NorsaRo.API.Services.Desktop.IEditionService Edition { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<NorsaRo.API.Models.DTOs.DashboardSummaryDTO> Html { get; private set; } = default!;
        #nullable disable
        /// <summary>
        /// name="_ScreenHelp" is the partial rendered next to the Dashboard heading.
        /// </summary>
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_0 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("name", "_ScreenHelp", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        #pragma warning restore 1591
    }
}
#pragma warning restore 1591
