/*
 * Renders the monthly tax page for one CarneLeoCalculationResultDTO and gives the browser a small
 * script for marking the month's DARF as paid. ExecuteAsync writes the markup top to bottom: a
 * header whose month dropdown is built from ViewBag.MesesDisponiveis, a summary card of tax due,
 * due date, receipts, deductions, base and rate, then one table each for receipt and deduction
 * items. The integer MesAno is the key shared by all parts. FormatMonthYear turns it into a label,
 * Url.Action puts it in each month link, and the paid button passes it to the script's POST. The
 * injected properties are set before ExecuteAsync runs and are read by its Url and Html calls.
 */
#pragma warning disable 1591

namespace AspNetCoreGeneratedDocument
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    using Microsoft.AspNetCore.Mvc.Localization;
    using Microsoft.AspNetCore.Mvc.Razor;

    /// <summary>
    /// Links this page class to the view path in the attribute, so a lookup of that path reaches
    /// it.
    /// </summary>
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Views/CarneLeo/V2/Index.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Views_CarneLeo_V2_Index : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<NorsaRo.Web.Models.DTOs.CarneLeoCalculationResultDTO>
    {
        #pragma warning disable 1998
        /// <summary>
        /// Writes the whole response in document order, so the position of each Write call decides
        /// where its value appears. The only await is the help-link partial; the other steps run
        /// synchronously.
        /// </summary>
        public override async Task ExecuteAsync()
        {
            ViewData["Title"] = "Carnê-Leão";
            // The as cast yields null when ViewBag has no MesesDisponiveis or holds another type,
            // and the dropdown check below handles that case.
            var mesesDisponiveis = ViewBag.MesesDisponiveis as List<NorsaRo.Web.Models.DTOs.CarneLeoMensalDTO>;
            WriteLiteral("\r\n");
            // These header styles all sit under the mzcl- prefix, so they affect only this page's
            // wrapper. The dark rule applies only when an ancestor carries data-bs-theme="dark".
            WriteLiteral(@"<style>
.mzcl-hero{position:relative;overflow:hidden;background:linear-gradient(125deg,#0b1220 0%,#15233f 48%,#1e3a5f 100%);
  border-radius:20px;color:#fff;padding:18px 24px;box-shadow:0 18px 45px -20px rgba(15,23,42,.5);margin-bottom:18px;
  display:flex;align-items:center;justify-content:space-between;gap:14px;flex-wrap:wrap;}
.mzcl-hero::before{content:"""";position:absolute;right:-90px;top:-110px;width:300px;height:300px;background:radial-gradient(circle,rgba(56,130,246,.32),transparent 65%);}
.mzcl-hero h1{font-size:1.25rem;font-weight:850;letter-spacing:-.4px;margin:0;position:relative;z-index:1;}
.mzcl-hero p{font-size:.78rem;color:#9db8e0;font-weight:600;margin:3px 0 0;position:relative;z-index:1;}
.mzcl-hero .acts{position:relative;z-index:1;}
[data-bs-theme=""dark""] .mzcl-scope .card{background:#171b26;}
</style>
<div class=""container-fluid py-4 mzcl-scope"">
    <div class=""mzcl-hero"">
        <div>
            <h1>🦁 Carnê-Leão Mensal ");
            // Renders the _HelpLink partial inside the heading, passing the string "carne-leao" as
            // its model.
            Write(await Html.PartialAsync("_HelpLink", "carne-leao"));
            WriteLiteral(@"</h1>
            <p>Apuração de imposto para rendimentos de pessoas físicas</p>
        </div>
        <div class=""acts d-flex gap-2"">
            <div class=""dropdown"">
                <button class=""btn btn-white border shadow-sm dropdown-toggle"" type=""button"" data-bs-toggle=""dropdown"">
                    <i class=""bi bi-calendar3 me-2""></i> ");
            // The button label is the selected month; it comes out empty when MesAno is zero or
            // negative, because FormatMonthYear returns "" for those.
            Write(FormatMonthYear(Model.MesAno));
            WriteLiteral("\r\n                </button>\r\n                <ul class=\"dropdown-menu dropdown-menu-end shadow border-0\">\r\n");
            // A null list and an empty list both fall to the single disabled "Nenhum histórico"
            // entry, so the menu is never left empty.
            if (mesesDisponiveis != null && mesesDisponiveis.Any())
            {
                foreach (var m in mesesDisponiveis)
                {
                    WriteLiteral("                            <li>\r\n                                <a");
                    BeginWriteAttribute("class", " class=\"", 2402, "\"", 2467, 2);
                    WriteAttributeValue("", 2410, "dropdown-item", 2410, 13, true);
                    // Marks the entry whose MesAno equals the page's own month as active, so the
                    // open menu highlights the month being shown.
                    WriteAttributeValue(" ", 2423, m.MesAno == Model.MesAno ? "active" : "", 2424, 43, false);
                    EndWriteAttribute();
                    BeginWriteAttribute("href", " \r\n                                   href=\"", 2468, "\"", 2559, 1);
                    // Each entry links back to Index with mesAno as a route value, so picking a
                    // month reloads this page for that month.
                    WriteAttributeValue("", 2512, Url.Action("Index", new { mesAno = m.MesAno }), 2512, 47, false);
                    EndWriteAttribute();
                    WriteLiteral(">\r\n                                    ");
                    Write(FormatMonthYear(m.MesAno));
                    WriteLiteral("\r\n                                </a>\r\n                            </li>\r\n");
                }
            }
            else
            {
                WriteLiteral("                        <li><span class=\"dropdown-item disabled\">Nenhum histórico</span></li>\r\n");
            }
            WriteLiteral("                </ul>\r\n            </div>\r\n            <a");
            BeginWriteAttribute("href", " href=\"", 2971, "\"", 3006, 1);
            // Links to the Configuracoes action of the current controller, since no controller
            // name is given.
            WriteAttributeValue("", 2978, Url.Action("Configuracoes"), 2978, 28, false);
            EndWriteAttribute();
            WriteLiteral(@" class=""btn btn-outline-secondary"">
                <i class=""bi bi-gear me-1""></i> Configurar
            </a>
        </div>
    </div>

    <div class=""row g-4"">
        <!-- Main Summary Card -->
        <div class=""col-lg-4"">
            <div class=""card border-0 shadow-sm overflow-hidden h-100"" style=""background: linear-gradient(135deg, #1e293b 0%, #0f172a 100%); color: white;"">
                <div class=""card-body p-4"">
                    <div class=""d-flex justify-content-between align-items-start mb-4"">
                        <span class=""badge bg-primary bg-opacity-25 text-primary-light px-3 py-2 rounded-pill"">
                            <i class=""bi bi-calculator me-1""></i> Resumo da Apuração
                        </span>
");
            // Any IRDevido of zero or below shows "Isento"; only a positive amount shows
            // "Pendente".
            if (Model.IRDevido > 0)
            {
                WriteLiteral("                            <span class=\"badge bg-warning text-dark px-3 py-2 rounded-pill\">Pendente</span>\r\n");
            }
            else
            {
                WriteLiteral("                            <span class=\"badge bg-success text-white px-3 py-2 rounded-pill\">Isento</span>\r\n");
            }
            WriteLiteral(@"                    </div>

                    <div class=""text-center mb-5"">
                        <h6 class=""text-white-50 text-uppercase fw-bold mb-2"">Imposto a Pagar (IR)</h6>
                        <h1 class=""display-5 fw-bold mb-0 money-value"">");
            // Format "C" uses the request thread's current culture for the currency symbol and
            // separators, not a fixed pt-BR culture.
            Write(Model.IRDevido.ToString("C"));
            WriteLiteral("</h1>\r\n                        <p class=\"text-white-50 mt-1\">Vencimento: ");
            // In a .NET custom format the "/" is the culture's date separator, so the output uses
            // whatever separator the current culture defines.
            Write(Model.VencimentoDARF.ToString("dd/MM/yyyy"));
            WriteLiteral(@"</p>
                    </div>

                    <div class=""space-y-3"">
                        <div class=""d-flex justify-content-between border-bottom border-white border-opacity-10 pb-2"">
                            <span class=""text-white-50"">Receita Tributável</span>
                            <span class=""fw-bold money-value"">");
            Write(Model.ReceitaTributavel.ToString("C"));
            WriteLiteral(@"</span>
                        </div>
                        <div class=""d-flex justify-content-between border-bottom border-white border-opacity-10 py-2"">
                            <span class=""text-white-50"">Deduções Admitidas</span>
                            <span class=""fw-bold text-success money-value"">- ");
            Write(Model.DeducaoTotal.ToString("C"));
            WriteLiteral(@"</span>
                        </div>
                        <div class=""d-flex justify-content-between border-bottom border-white border-opacity-10 py-2"">
                            <span class=""text-white-50"">Base de Cálculo</span>
                            <span class=""fw-bold money-value"">");
            Write(Model.BaseCalculo.ToString("C"));
            WriteLiteral(@"</span>
                        </div>
                        <div class=""d-flex justify-content-between pt-2"">
                            <span class=""text-white-50"">Alíquota Efetiva</span>
                            <span class=""fw-bold"">");
            // N1 does not scale the value, so Aliquota must already be in percent units. For
            // example, 7.5 renders as "7.5%" or "7,5%" depending on the culture's decimal
            // separator, while 0.075 would render as "0.1%".
            Write(Model.Aliquota.ToString("N1"));
            WriteLiteral("%</span>\r\n                        </div>\r\n                    </div>\r\n\r\n");
            // The paid state and the pay button appear only when tax is due, so a month with
            // nothing owed offers no action.
            if (Model.IRDevido > 0)
            {
                WriteLiteral("                        <div class=\"mt-4\">\r\n");
                // When Pago is true, a static paid notice replaces the button, so the script has
                // no btnMarcarPago element to act on.
                if (Model.Pago)
                {
                    WriteLiteral(@"                                <div class=""alert alert-success bg-success bg-opacity-10 border-0 rounded-3 text-center mb-2"">
                                    <i class=""bi bi-check-circle-fill me-2""></i>
                                    <span class=""fw-bold"">DARF Pago</span>
");
                    // DataPagamento is nullable; the "em" date line is written only when it has a
                    // value, so a paid month without a date shows just "DARF Pago".
                    if (Model.DataPagamento.HasValue)
                    {
                        WriteLiteral("                                        <span class=\"d-block small mt-1\">em ");
                        Write(Model.DataPagamento.Value.ToString("dd/MM/yyyy"));
                        WriteLiteral("</span>\r\n");
                    }
                    WriteLiteral("                                </div>\r\n");
                }
                else
                {
                    // The id btnMarcarPago is what the script looks up to disable the button and
                    // update its label.
                    WriteLiteral("                                <button class=\"btn btn-primary w-100 py-3 fw-bold rounded-pill shadow\" id=\"btnMarcarPago\"");
                    BeginWriteAttribute("onclick", "\r\n                                        onclick=\"", 7019, "\"", 7095, 3);
                    WriteAttributeValue("", 7070, "marcarPago(", 7070, 11, true);
                    // MesAno is written bare between "marcarPago(" and ")", so the script receives
                    // it as a JavaScript number and puts it straight into the query string.
                    WriteAttributeValue("", 7081, Model.MesAno, 7081, 13, false);
                    WriteAttributeValue("", 7094, ")", 7094, 1, true);
                    EndWriteAttribute();
                    WriteLiteral(">\r\n                                    <i class=\"bi bi-check2-circle me-2\"></i>Marcar DARF como Pago\r\n                                </button>\r\n");
                }
                WriteLiteral("                        </div>\r\n");
            }
            WriteLiteral(@"                </div>
            </div>
        </div>

        <!-- Breakdown Tables -->
        <div class=""col-lg-8"">
            <!-- Receipts -->
            <div class=""card border-0 shadow-sm mb-4"">
                <div class=""card-header bg-transparent border-0 pt-4 px-4"">
                    <h5 class=""fw-bold mb-0 text-dark"">
                        <i class=""bi bi-arrow-down-circle text-success me-2""></i>Receitas Tributáveis
                    </h5>
                </div>
                <div class=""card-body p-0"">
                    <div class=""table-responsive"">
                        <table class=""table table-hover align-middle mb-0"">
                            <thead class=""bg-light text-muted small text-uppercase"">
                                <tr>
                                    <th class=""ps-4 py-3"">Data</th>
                                    <th class=""py-3"">Descrição</th>
                                    <th class=""py-3"">Categoria</th>
               ");
            WriteLiteral(@"                     <th class=""py-3 text-end pe-4"">Valor</th>
                                </tr>
                            </thead>
                            <tbody>
");
            // A null or empty ItensReceita shows one placeholder row whose colspan of 4 matches
            // the four header columns.
            if (Model.ItensReceita != null && Model.ItensReceita.Any())
            {
                foreach (var i in Model.ItensReceita)
                {
                    WriteLiteral("                                        <tr>\r\n                                            <td class=\"ps-4\">");
                    // Only day and month are shown; the year is left out of each row.
                    Write(i.Data.ToString("dd/MM"));
                    WriteLiteral(@"</td>
                                            <td>
                                                <div class=""fw-medium text-dark"">");
                    // Write HTML-encodes string values, so markup in Descricao or Categoria
                    // appears as text rather than as HTML.
                    Write(i.Descricao);
                    WriteLiteral("</div>\r\n                                            </td>\r\n                                            <td><span class=\"badge bg-info bg-opacity-10 text-info\">");
                    Write(i.Categoria);
                    WriteLiteral("</span></td>\r\n                                            <td class=\"text-end pe-4 fw-bold money-value\">");
                    // N2 prints the amount without a currency symbol, while the summary card above
                    // uses C.
                    Write(i.Valor.ToString("N2"));
                    WriteLiteral("</td>\r\n                                        </tr>\r\n");
                }
            }
            else
            {
                WriteLiteral(@"                                    <tr>
                                        <td colspan=""4"" class=""text-center py-5 text-muted"">
                                            <i class=""bi bi-search d-block mb-2 fs-3""></i>
                                            Nenhuma receita tributável encontrada para este período.
                                        </td>
                                    </tr>
");
            }
            WriteLiteral(@"                            </tbody>
                        </table>
                    </div>
                </div>
            </div>

            <!-- Deductions -->
            <div class=""card border-0 shadow-sm"">
                <div class=""card-header bg-transparent border-0 pt-4 px-4"">
                    <h5 class=""fw-bold mb-0 text-dark"">
                        <i class=""bi bi-arrow-up-circle text-danger me-2""></i>Deduções e Despesas
                    </h5>
                </div>
                <div class=""card-body p-0"">
                    <div class=""table-responsive"">
                        <table class=""table table-hover align-middle mb-0"">
                            <thead class=""bg-light text-muted small text-uppercase"">
                                <tr>
                                    <th class=""ps-4 py-3"">Data</th>
                                    <th class=""py-3"">Descrição</th>
                                    <th class=""py-3"">Categoria</th>
               ");
            WriteLiteral(@"                     <th class=""py-3 text-end pe-4"">Valor</th>
                                </tr>
                            </thead>
                            <tbody>
");
            // Same null-or-empty rule as the receipt table, with its own placeholder text and
            // icon.
            if (Model.ItensDeducao != null && Model.ItensDeducao.Any())
            {
                foreach (var l in Model.ItensDeducao)
                {
                    WriteLiteral("                                        <tr>\r\n                                            <td class=\"ps-4\">");
                    Write(l.Data.ToString("dd/MM"));
                    WriteLiteral(@"</td>
                                            <td>
                                                <div class=""fw-medium text-dark"">");
                    Write(l.Descricao);
                    WriteLiteral("</div>\r\n                                            </td>\r\n                                            <td><span class=\"badge bg-warning bg-opacity-10 text-warning\">");
                    Write(l.Categoria);
                    WriteLiteral("</span></td>\r\n                                            <td class=\"text-end pe-4 fw-bold text-danger money-value\">");
                    // Deduction amounts use the same N2 format as receipts and differ only by the
                    // text-danger class.
                    Write(l.Valor.ToString("N2"));
                    WriteLiteral("</td>\r\n                                        </tr>\r\n");
                }
            }
            else
            {
                WriteLiteral(@"                                    <tr>
                                        <td colspan=""4"" class=""text-center py-5 text-muted"">
                                            <i class=""bi bi-info-circle d-block mb-2 fs-3""></i>
                                            Nenhuma despesa dedutível encontrada ou vinculada.
                                        </td>
                                    </tr>
");
            }
            // Dark-mode overrides are keyed on the data-bs-theme="dark" attribute, the same switch
            // used by the header styles.
            WriteLiteral(@"                            </tbody>
                        </table>
                    </div>
                </div>
            </div>
        </div>
    </div>
</div>

<style>
    /* ── Dark mode (segue data-bs-theme do layout) ── */
    [data-bs-theme=""dark""] .text-gradient {
        background: linear-gradient(45deg, #e7e9ee, #cbd5e1);
        -webkit-background-clip: text;
        -webkit-text-fill-color: transparent;
    }
    [data-bs-theme=""dark""] .btn-white { background-color: #242938; color: #e7e9ee; border-color: rgba(255,255,255,.12); }
    [data-bs-theme=""dark""] .btn-white:hover { background-color: #2a2f3e; color: #f1f5f9; }
    [data-bs-theme=""dark""] .fw-medium.text-dark { color: #e7e9ee !important; }

    .text-gradient {
        background: linear-gradient(45deg, #1e293b, #334155);
        -webkit-background-clip: text;
        -webkit-text-fill-color: transparent;
    }
    .text-primary-light {
        color: #93c5fd;
    }
    .btn-white {
        background-");
            WriteLiteral(@"color: white;
        color: #1e293b;
    }
    .btn-white:hover {
        background-color: #f8fafc;
    }
    .table > :not(caption) > * > * {
        padding: 1rem 0.5rem;
    }
</style>

");
            // Registers the "Scripts" section so the layout can place this script block. Its
            // marcarPago asks for confirmation, disables the button, shows a spinner and POSTs the
            // month to /CarneLeo/MarcarPago. On success it relabels the button, swaps btn-primary
            // for btn-success and reloads after 1200 ms. A non-OK response is thrown into the same
            // catch as a network error. There the button is re-enabled, its label is restored, and
            // a red toast is shown and then removed after 3000 ms.
            DefineSection("Scripts", async() => {
                WriteLiteral(@"
    <script>
        async function marcarPago(mesAno) {
            if (!confirm('Confirma que o DARF deste mês foi pago?')) return;

            const btn = document.getElementById('btnMarcarPago');
            btn.disabled = true;
            btn.innerHTML = '<span class=""spinner-border spinner-border-sm me-2""></span>Processando...';

            try {
                const res = await fetch(`/CarneLeo/MarcarPago?mesAno=${mesAno}`, { method: 'POST' });
                if (res.ok) {
                    // Show success and reload
                    btn.innerHTML = '<i class=""bi bi-check-circle-fill me-2""></i>Marcado como Pago!';
                    btn.classList.replace('btn-primary', 'btn-success');
                    setTimeout(() => location.reload(), 1200);
                } else {
                    throw new Error('Falha ao marcar como pago');
                }
            } catch (e) {
                btn.disabled = false;
                btn.innerHTML = '<i class=""bi bi-check");
                WriteLiteral(@"2-circle me-2""></i>Marcar DARF como Pago';
                
                // Toast error
                const t = document.createElement('div');
                t.className = 'position-fixed bottom-0 end-0 p-3';
                t.style.zIndex = '1070';
                t.innerHTML = '<div class=""toast show align-items-center text-white bg-danger border-0 shadow-lg""><div class=""d-flex""><div class=""toast-body fw-bold"">Erro ao marcar pagamento</div></div></div>';
                document.body.appendChild(t);
                setTimeout(() => t.remove(), 3000);
            }
        }
    </script>
");
            }
            );
        }
        #pragma warning restore 1998
        /// <summary>
        /// Each property marked with RazorInject is set by the framework before ExecuteAsync runs.
        /// The default! initializer only keeps nullable analysis quiet until then.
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
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<NorsaRo.Web.Models.DTOs.CarneLeoCalculationResultDTO> Html { get; private set; } = default!;

        /// <summary>
        /// Reads value as year times 100 plus month, so the last two digits are the month and the
        /// rest is the year, then prints the full month name and year in pt-BR. Zero and negative
        /// values return "" before any date is built. A positive value whose last two digits are 00
        /// or above 12 makes the DateTime constructor throw. So does a year of 0, as with value 1,
        /// which gives year 0 and month 1.
        /// </summary>
        internal static string FormatMonthYear(int value)
        {
            if (value <= 0)
            {
                return "";
            }
            int year = value / 100;
            int month = value % 100;
            return new DateTime(year, month, 1).ToString("MMMM/yyyy", new CultureInfo("pt-BR"));
        }
    }
}
#pragma warning restore 1591
